// Plain stand-in for the editor that the updater keeps up to date and starts; it is not rebuilt.
using System;
using System.IO;

namespace Editor
{
    class Program
    {
        static void Main()
        {
            string location = Path.GetFullPath(typeof(Program).Assembly.Location);
            Console.WriteLine("Editor stand-in started from " + Path.GetDirectoryName(location));
        }
    }
}

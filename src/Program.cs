/*
 * Keeps a local folder in step with a Dropbox folder by reading a manifest there and fetching the
 * files it lists, then starts a program from the same folder and ends the process. Main checks
 * that a host name resolves, starts Download without awaiting it, and keeps the console open by
 * reading lines until "ExitApplication" is typed. Download gets the manifest entries from
 * GetDownloadFiles and passes each one through IsInsideStartupPath. It hands downloaded content to
 * WriteFile, which checks the path again before writing under the application's startup folder.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Update
{
    class Program
    {
        static void Main(string[] args)
        {
            if (HasConnection()) {
                Console.WriteLine("Downloading...");
                Download();
                // The empty loop keeps Main alive while Download runs in the background; Download
                // calls Environment.Exit when it finishes, which also ends this loop.
                do
                {

                } while (Console.ReadLine() != "ExitApplication");
            } else {
                Console.WriteLine("Can't connect to the internet....");
                System.Threading.Thread.Sleep(3000);
            }
        }

        private static async void Download()
        {
            var dbx = new DropboxClient("YOUR_DROPBOX_ACCESS_TOKEN");
            await dbx.Files.ListFolderAsync(string.Empty);
            // Blocks until the manifest is read; each entry has the form path?flag.
            List<string> files = GetDownloadFiles(dbx).Result;

            foreach (string item in files)
            {
                if (item != "") {
                    string[] parts = item.Split('?');
                    // Entries whose resolved path would leave the startup folder, such as
                    // "../x.exe", are skipped.
                    if (!IsInsideStartupPath(parts[0]))
                    {
                        continue;
                    }
                    // An entry flagged "+" is downloaded every time and overwrites the local copy.
                    // Any other flag downloads it only when the file is missing: "data/a.txt?+"
                    // always downloads, while "data/a.txt?-" only fills a gap.
                    if (parts[1] == "+")
                    {
                        var response = await dbx.Files.DownloadAsync("/" + parts[0]);
                        Stream stream = await response.GetContentAsStreamAsync();
                        WriteFile(stream, parts[0]);
                        stream.Close();
                        response.Dispose();
                        Console.WriteLine("Downloaded:   " + parts[0]);
                    }
                    else if (!File.Exists(System.Windows.Forms.Application.StartupPath + "\\" + parts[0]))
                    {
                        var response = await dbx.Files.DownloadAsync("/" + parts[0]);
                        Stream stream = await response.GetContentAsStreamAsync();
                        WriteFile(stream, parts[0]);
                        stream.Close();
                        response.Dispose();
                        Console.WriteLine("Downloaded:   " + parts[0]);
                    }
                }
            }

            // Runs after every manifest entry has been handled, then the process ends two seconds
            // later.
            System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + "\\GShop Editor By Selnera.exe");

            System.Threading.Thread.Sleep(2000);
            Environment.Exit(0);
        }

        private async static Task<List<string>> GetDownloadFiles(DropboxClient dbx)
        {
            var response = await dbx.Files.DownloadAsync("/Version.txt");
            string text = await response.GetContentAsStringAsync();
            response.Dispose();

            List<string> files = text.Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList();
            // The first line of the manifest is dropped, so it never names a file. Because lines
            // are split on CRLF only, an LF-only manifest yields a single element, and removing it
            // leaves nothing to download.
            files.RemoveAt(0);

            return files;
        }

        public static bool HasConnection()
        {
            try
            {
                // A failure of any kind while resolving this name is reported as no connection.
                Dns.GetHostEntry("www.google.com");
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsInsideStartupPath(string item)
        {
            try
            {
                string basePath = Path.GetFullPath(System.Windows.Forms.Application.StartupPath);
                // Adding the trailing separator stops a sibling folder that shares the prefix,
                // such as C:\App2 against C:\App, from passing the StartsWith test.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(System.Windows.Forms.Application.StartupPath + "\\" + item);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static void WriteFile(Stream input, string Item)
        {
            if (!IsInsideStartupPath(Item))
            {
                return;
            }
            // The whole stream is buffered in memory in 16 KB reads before anything is written to
            // disk.
            var buffer = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                byte[] bin = ms.ToArray();

                string[] segments = Item.Split('/');

                // Only entries containing '/' get their parent folder created; File.Create then
                // replaces any existing file at that path.
                if (segments.Length > 1 && !System.IO.Directory.Exists(System.Windows.Forms.Application.StartupPath + "\\" + Path.GetDirectoryName(Item)))
                {
                    System.IO.Directory.CreateDirectory(System.Windows.Forms.Application.StartupPath + "\\" + Path.GetDirectoryName(Item));
                }

                BinaryWriter writer = new BinaryWriter(File.Create(System.Windows.Forms.Application.StartupPath + "\\" + Item));
                writer.Write(bin, 0, bin.Length);
                writer.Close();
            }
        }	
    }
}

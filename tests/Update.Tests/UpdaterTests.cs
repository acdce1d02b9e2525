/*
 * Each test copies the shipped programs into a fresh app folder, writes Version.txt and files into
 * a separate folder that DROPBOX_ROOT names as the account, and runs Update.exe under mono with
 * its own hosts file. Finish then waits for the exit, requires exit code 0 and returns what the
 * updater printed. The three tests cover an online update, an offline start and a stop request
 * typed on standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Update.Tests
{
    public class UpdaterTests
    {
        static readonly string[] Shipped = { "Update.exe", "Dropbox.Api.dll", "GShop Editor By Selnera.exe" };
        readonly string app = NewFolder("app"), dropbox = NewFolder("dropbox");

        static string NewFolder(string name)
        {
            // The random parent keeps every folder unique, so "../out.txt" seen from app points
            // into that private parent and not into the shared temp folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), name)).FullName;
        }

        // Runs Update.exe from the app folder as a user does, with its own hosts file over /etc/hosts.
        Process Start(bool online)
        {
            foreach (string file in Shipped)
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(app, file));
            }
            string hosts = Path.GetTempFileName();
            File.WriteAllText(hosts, online ? "127.0.0.1 www.google.com\n" : "127.0.0.1 localhost\n");
            // unshare -m gives the child its own mount namespace, so binding the temporary hosts
            // file (passed as $0) over /etc/hosts affects only this run; exec makes the started
            // process mono itself.
            var info = new ProcessStartInfo("unshare", "-m sh -c 'mount --bind \"$0\" /etc/hosts && exec mono Update.exe' " + hosts)
            {
                WorkingDirectory = app,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["DROPBOX_ROOT"] = dropbox;
            return Process.Start(info);
        }

        static string Finish(Process updater, int seconds)
        {
            Assert.True(updater.WaitForExit(seconds * 1000), "the updater did not end");
            Assert.Equal(0, updater.ExitCode);
            // Output is read only after the exit, so the whole transcript is returned.
            return updater.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void OnlineDownloadsWhatVersionTxtAsksThenStartsTheEditor()
        {
            // The first line is the version; each later line is path?flag. The expected results
            // show that + files are always downloaded, while - files are fetched only when absent:
            // b.txt keeps "old b", c.txt arrives. The path leaving app must not be written.
            File.WriteAllText(Path.Combine(dropbox, "Version.txt"), "1.2\r\na.txt?+\r\nb.txt?-\r\nc.txt?-\r\nsub/d.txt?+\r\nsub/e/f.txt?+\r\n../out.txt?+\r\n");
            Directory.CreateDirectory(Path.Combine(dropbox, "sub", "e"));
            foreach (string file in new[] { "a.txt", "b.txt", "c.txt", "sub/d.txt", "sub/e/f.txt", "../out.txt" })
            {
                File.WriteAllText(Path.Combine(dropbox, file), "new " + file);
            }
            File.WriteAllText(Path.Combine(app, "a.txt"), "old a");
            File.WriteAllText(Path.Combine(app, "b.txt"), "old b");

            string output = Finish(Start(true), 30);

            Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("old b", File.ReadAllText(Path.Combine(app, "b.txt")));
            Assert.Equal("new c.txt", File.ReadAllText(Path.Combine(app, "c.txt")));
            Assert.Equal("new sub/d.txt", File.ReadAllText(Path.Combine(app, "sub", "d.txt")));
            Assert.Equal("new sub/e/f.txt", File.ReadAllText(Path.Combine(app, "sub", "e", "f.txt")));
            Assert.False(File.Exists(Path.Combine(app, "..", "out.txt")));
            string[] lines = output.Split('\n');
            // Downloads must be reported in the order Version.txt lists them.
            Assert.Equal(new[] { "Downloaded:   a.txt", "Downloaded:   c.txt", "Downloaded:   sub/d.txt", "Downloaded:   sub/e/f.txt" }, lines.Where(line => line.StartsWith("Downloaded:")));
            Assert.Contains("Editor stand-in started from " + app, lines);
        }

        [Fact]
        public void OfflineSaysSoAndWritesNothing()
        {
            File.WriteAllText(Path.Combine(dropbox, "Version.txt"), "1.2\r\nc.txt?+\r\n");

            Assert.Contains("Can't connect to the internet....", Finish(Start(false), 30));
            // Nothing beyond the copied programs may appear in app.
            Assert.Equal(Shipped.Length, Directory.GetFileSystemEntries(app).Length);
        }

        [Fact]
        public void ExitApplicationEndsTheUpdaterWhileItDownloads()
        {
            // A FIFO makes reading Version.txt block, so the updater is still busy when
            // ExitApplication arrives and must still exit with code 0 within ten seconds.
            Process.Start("mkfifo", Path.Combine(dropbox, "Version.txt")).WaitForExit();
            Process updater = Start(true);

            updater.StandardInput.WriteLine("ExitApplication");

            Finish(updater, 10);
            Assert.Equal(Shipped.Length, Directory.GetFileSystemEntries(app).Length);
        }
    }
}

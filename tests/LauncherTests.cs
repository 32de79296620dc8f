/*
 * Tests the launcher, aliased from ZenlaZo, both as a whole program and piece by piece: a full run
 * under Mono against a local test server that stands in for the portal through an HTTP proxy,
 * manifest loading from bad files, download error events, ending child programs, and the console
 * GUID and licence files. xUnit builds a new instance for every test, so the constructor's
 * Config.Init runs before each one. The end-to-end test shares the temp folder,
 * Config.SoftwarePath, Config.DataPath and the machine's process list with other runs, so its
 * finally block removes the marker file it made and kills the programs the launcher started.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Launcher = ZenlaZo;

namespace Telletro.Tests
{
    public class LauncherTests
    {
        public LauncherTests()
        {
            // Runs before every test; all Config.SoftwarePath, DataPath and SettingsPath reads in
            // these tests come after it.
            new Config().Init();
        }

        [Fact]
        public void StartQueuesOnlyTheChangedFileInstallsNothingAfterTheRefusalAndLaunchesBoth()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The served tree has a.txt, which matches the installed copy, and Content/b.txt,
            // which is the one file the test expects to differ.
            string served = Path.Combine(Path.GetTempPath(), "served");
            Directory.CreateDirectory(served + "/Content");
            File.WriteAllText(served + "/a.txt", "same");
            File.WriteAllText(served + "/Content/b.txt", "changed");
            // Creating the folder first means the recursive delete cannot throw on a missing
            // folder, so the copies below always land in an empty software folder that holds only
            // the html subfolder.
            Directory.CreateDirectory(Config.SoftwarePath);
            Directory.Delete(Config.SoftwarePath, true);
            Directory.CreateDirectory(Config.SoftwarePath + "\\html");
            // The launcher's programs and libraries come from the tests' output folder; the slash
            // in the html entries becomes a backslash, matching the other paths joined onto
            // Config.SoftwarePath here.
            foreach (string file in new[] { "TELLETRO2.exe", "TELLETROAgent.exe", "Common.dll", "Telletro.NetworkApi.dll", "Newtonsoft.Json.dll", "html/index.htm", "html/login.htm" })
            {
                File.Copy(Path.Combine(folder, file), Config.SoftwarePath + "\\" + file.Replace('/', '\\'));
            }
            // a.txt is installed with the same content as served, so the launcher must not report
            // it at all.
            File.WriteAllText(Config.SoftwarePath + "\\a.txt", "same");
            File.WriteAllText(Config.DataPath + "\\nossl", "");

            // The server listens on port 8096 and serves the one folder under both folder
            // arguments; disposing the wrapper kills it if it is still running.
            using (MonoProcess server = new MonoProcess("Servers.exe", "8096 " + served + " " + served + " user pass", new Dictionary<string, string>()))
            {
                try
                {
                    server.WaitForLine("Listening: 8096");
                    string manifest = new WebClient().DownloadString("http://127.0.0.1:8096/download/manifest_alpha.php");
                    // The installed directories.json is the server's own manifest, with b.txt's
                    // version prefixed by "old", so b.txt is the only entry whose version differs
                    // from what is served.
                    File.WriteAllText(Config.SoftwarePath + "\\directories.json", manifest.Replace("\"b.txt\",\"bytes\":7,\"version\":\"", "\"b.txt\",\"bytes\":7,\"version\":\"old"));

                    // http_proxy sends the launcher's requests to the test server, which is why
                    // the server logs a URL on the portal host; MONO_PATH lets the launcher load
                    // the libraries copied into the software folder.
                    MonoProcess launcher = new MonoProcess("ZenlaZo.exe", "", new Dictionary<string, string> { { "http_proxy", "http://127.0.0.1:8096" }, { "MONO_PATH", Config.SoftwarePath } });
                    Assert.True(launcher.Process.WaitForExit(60000));

                    Assert.Contains("GET http://portal.example/download/manifest_alpha.php?console=&guid=" + Launcher.Utilities.GetConsoleGUID(), server.Output);
                    // The launcher refuses b.txt for lack of space and reports the free and
                    // required byte counts; the 7 required matches b.txt's "bytes" in the
                    // manifest.
                    Assert.Contains("b.txt: Insufficient Space On Drive (-1 free, 7 required)", launcher.Output);
                    Assert.DoesNotContain("a.txt:", launcher.Output);
                    // The downloaded manifest is kept under download with b.txt's altURL on the
                    // portal host, while the installed directories.json still holds the old
                    // version because nothing was installed.
                    Assert.Contains("\"altURL\":\"http://portal.example/files/Content/b.txt\"", File.ReadAllText(Config.SoftwarePath + "\\download\\directories.json"));
                    Assert.Contains("\"version\":\"old", File.ReadAllText(Config.SoftwarePath + "\\directories.json"));
                    Assert.False(File.Exists(Config.SoftwarePath + "\\Content\\b.txt"));
                    // Even after the refusal, each program is started exactly once.
                    Assert.Single(Started("software\\TELLETRO2.exe"));
                    Assert.Single(Started("software\\TELLETROAgent.exe"));
                }
                finally
                {
                    File.Delete(Config.DataPath + "\\nossl");
                    // The substring matches both TELLETRO2.exe and TELLETROAgent.exe, so every
                    // program the launcher started is killed even when an assert failed.
                    Started("software\\TELLETRO").ForEach(process => process.Kill());
                }
            }
        }

        /// <summary>
        /// Mono names a managed program after its runtime (mono-sgen), so the programs that the
        /// launcher started are found by their command line.
        /// </summary>
        private static List<Process> Started(string path)
        {
            // Matching is by substring on the raw /proc cmdline file, so it works only where /proc
            // exists, and processes without that file are skipped.
            return Process.GetProcesses().Where(process => File.Exists("/proc/" + process.Id + "/cmdline") && File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(path)).ToList();
        }

        [Fact]
        public void MissingEmptyOrBrokenManifestLeavesTheListAsItIs()
        {
            // The list holds one entry before loading; the missing, empty and truncated files
            // below must each leave that entry untouched.
            Launcher.Structures.Directories directories = new Launcher.Structures.Directories();
            directories.directories.Add(new Launcher.Structures.DirectoryContent { path = "\\kept" });
            string file = Path.Combine(Path.GetTempPath(), "directories.json");

            File.Delete(file);
            directories.Load(file);
            File.WriteAllText(file, "");
            directories.Load(file);
            File.WriteAllText(file, "{\"directories\":[");
            directories.Load(file);

            Assert.Equal("\\kept", Assert.Single(directories.directories).path);
        }

        [Fact]
        public void FailedStringDownloadRaisesBothEvents()
        {
            Launcher.DownloadFiles downloader = new Launcher.DownloadFiles();
            List<Launcher.DownloadFileArgs> completed = new List<Launcher.DownloadFileArgs>();
            List<Launcher.DownloadFileArgs> strings = new List<Launcher.DownloadFileArgs>();
            downloader.OnDownloadCompleted += completed.Add;
            downloader.OnStringCompleted += strings.Add;

            // Nothing is expected to listen on port 1, so the download fails; the asserts run
            // right after the call, so both events must already have been raised when
            // DownloadString returns.
            downloader.DownloadString(new Uri("http://127.0.0.1:1/manifest"), "manifest");

            Assert.NotNull(Assert.Single(completed).Error);
            Assert.Equal("", Assert.Single(strings).Result);
            Assert.Equal("manifest", strings[0].UserState);
        }

        [Fact]
        public void SpaceRefusalIsReportedOnceAndDownloadsNothing()
        {
            Launcher.DownloadFiles downloader = new Launcher.DownloadFiles();
            List<Launcher.DownloadFileArgs> completed = new List<Launcher.DownloadFileArgs>();
            downloader.OnDownloadCompleted += completed.Add;

            // Ten bytes are requested; the one-second sleep lets any later completion arrive too,
            // so Assert.Single proves the refusal is reported once and no second event follows.
            downloader.DownloadFile(new Uri("http://127.0.0.1:1/file.bin"), Config.SoftwarePath + "\\file.bin", 10, "file.bin");
            Thread.Sleep(1000);

            Assert.StartsWith("Insufficient Space On Drive", Assert.Single(completed).Error);
        }

        [Fact]
        public void CloseEndsProgramsThatIgnoreTheCloseRequests()
        {
            // Programs under the display's and the agent's names that ignore every close request.
            List<Process> programs = new[] { "TELLETRO2", "TELLETROAgent" }.Select(name =>
            {
                // Each program is a copy of /bin/sh under the display's or the agent's name, so
                // the closing code finds it by that name.
                string program = Path.Combine(Path.GetTempPath(), name);
                File.Delete(program);
                File.Copy("/bin/sh", program);
                // trap '' TERM makes the shell ignore SIGTERM, so only a harder kill ends it
                // within the 60-second sleep.
                return Process.Start(new ProcessStartInfo(program, "-c \"trap '' TERM; sleep 60\"") { UseShellExecute = false });
            }).ToList();

            // The closing calls run on a task with a 30-second limit, so a close that hangs fails
            // the test instead of blocking it.
            Assert.True(Task.Run(() =>
            {
                Assert.True(Launcher.Utilities.CloseTELLETRO());
                Launcher.Utilities.CloseRemote();
            }).Wait(30000));
            Assert.All(programs, program => Assert.True(program.HasExited));
        }

        [Fact]
        public void ConsoleGuidIsMadeOnceAndLicenceIsReadAsItIs()
        {
            // Settings files 12 and 33 are removed first; the asserts below show that file 33
            // holds the licence, returned exactly as written, and that an empty string comes back
            // when the file is missing.
            File.Delete(Config.SettingsPath + "\\12");
            File.Delete(Config.SettingsPath + "\\33");

            // A second call must return the same value, and Guid.Parse throws unless the value is
            // a valid GUID.
            string guid = Launcher.Utilities.GetConsoleGUID();
            Assert.Equal(guid, Launcher.Utilities.GetConsoleGUID());
            Guid.Parse(guid);
            Assert.Equal("", Launcher.Utilities.GetExistingLicense());
            File.WriteAllText(Config.SettingsPath + "\\33", "LICENCE-1");
            Assert.Equal("LICENCE-1", Launcher.Utilities.GetExistingLicense());
            File.Delete(Config.SettingsPath + "\\33");
        }
    }
}

/*
 * Static helpers used by the launcher. They turn a string into a readable stream, start and stop
 * two executables found under a given root folder, look for an XNA 4.0 install in the registry,
 * and run an installer kept beside the entry assembly. Other helpers read or create small settings
 * files and query drives. The close methods ask each matching process to close its main window,
 * retry for about five seconds, kill any process still running, and then call themselves again
 * until a lookup finds no such process. Launch, install and settings errors are caught and either
 * printed or turned into empty strings.
 */
using Common;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ZenlaZo
{
    internal class Utilities
    {
        /// <summary>
        /// The writer is flushed but not disposed, because disposing it would also close the stream
        /// being returned. Position is reset to 0 so the reader starts at the first byte. The
        /// writer's default encoding is UTF-8.
        /// </summary>
        internal static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Starts the agent and returns at once. If the start fails, the attempted path and the
        /// error are printed.
        /// </summary>
        internal static void LaunchRemote(string root)
        {
            try
            { Process.Start(root + "\\TELLETROAgent.exe"); }
            catch (Exception e)
            {
                Console.WriteLine(root + "\\TELLETROAgent.exe");
                Console.WriteLine(e.Message);
            }
        }
        internal static void LaunchTELLETRO(string root, string[] args)
        {
            try
            {
                Console.WriteLine("Start Launch");
                Process TELLETRO = new Process();
                // The arguments are joined with single spaces into one command-line string.
                TELLETRO.StartInfo = new ProcessStartInfo(root + "\\TELLETRO2.exe", string.Join(" ", args));
                TELLETRO.Start();
                int counter = 0;
                // Polls up to 20 times, 500 ms apart, which is about 10 s, for a main window to
                // appear. The method returns the same way whether the window appeared or the time
                // ran out.
                while (TELLETRO.MainWindowHandle == IntPtr.Zero && counter < 20)
                {
                    counter++;
                    Console.WriteLine("." + ">" + counter);
                    Thread.Sleep(500);
                }
                Console.WriteLine("End Launch");
            }
            catch (Exception e)
            {
                Console.WriteLine(root + "\\TELLETRO2.exe");
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Each agent gets up to 10 close requests 500 ms apart, about 5 s, and is then killed; the
        /// lookup runs again. This returns only after a lookup finds no process with that name.
        /// </summary>
        internal static void CloseRemote()
        {
            Console.WriteLine("CloseRemote");
            Process[] processes = Process.GetProcessesByName("TELLETROAgent");

            // Every agent gets a close request before any waiting begins, so they can shut down at
            // the same time.
            foreach (var process in processes)
            { process.CloseMainWindow(); }

            int counter = 0;

            for (int i = 0; i < processes.Length; i++)
            {
                counter = 0;
                // Each process waits separately, so with n stubborn processes the loop can take
                // about n times 5 s before the kills.
                while (!processes[i].HasExited && counter < 10)
                {
                    Thread.Sleep(500);
                    processes[i].CloseMainWindow();
                    counter++;
                }
                if (!processes[i].HasExited)
                {
                    processes[i].Kill();
                    processes[i].WaitForExit();
                }
            }

            // Another pass picks up processes that are still ending or started in the meantime.
            if (processes.Length != 0)
            { CloseRemote(); }

            Console.WriteLine("TELLETRO Remote Closed");
        }
        /// <summary>
        /// Works like CloseRemote but returns true only when the first lookup found a process.
        /// Results from the recursive passes are discarded.
        /// </summary>
        internal static bool CloseTELLETRO()
        {
            bool wasClosed = false;
            Console.WriteLine("CloseTELLETRO");
            Process[] processes = Process.GetProcessesByName("TELLETRO2");

            foreach (var process in processes)
            {
                process.CloseMainWindow();
                wasClosed = true;
            }

            int counter = 0;

            for (int i = 0; i < processes.Length; i++)
            {
                counter = 0;
                while (!processes[i].HasExited && counter < 10)
                {
                    Thread.Sleep(500);
                    processes[i].CloseMainWindow();
                    counter++;
                }
                if (!processes[i].HasExited)
                {
                    processes[i].Kill();
                    processes[i].WaitForExit();
                }
            }
            Console.WriteLine("TELLETRO Closed");

            if (processes.Length != 0)
            { CloseTELLETRO(); }

            return wasClosed;
        }

        /// <summary>
        /// Returns true when either the per-user Game Studio key or the machine-wide Framework key
        /// has a subkey named exactly "v4.0".
        /// </summary>
        internal static bool XNAInstalled()
        {
            bool output = false;
            string LocationsPath = "SOFTWARE\\Microsoft\\XNA\\Game Studio";
            var key = Registry.CurrentUser.OpenSubKey(LocationsPath);
            if (key != null)
            {
                foreach (string subkey in key.GetSubKeyNames())
                {
                    if (subkey == "v4.0")
                    {
                        output = true;
                    }
                }
            }

            // The machine-wide key is checked only when the per-user key did not match.
            if (!output)
            {
                LocationsPath = "SOFTWARE\\Microsoft\\XNA\\Framework";
                key = Registry.LocalMachine.OpenSubKey(LocationsPath);
                if (key != null)
                {
                    foreach (string subkey in key.GetSubKeyNames())
                    {
                        if (subkey == "v4.0")
                        {
                            output = true;
                        }
                    }
                }
            }

            return output;
        }
        internal static void InstallXNA()
        {
            // Looks for the installer in the entry assembly's folder. If the file is absent, only
            // its path is printed. Starting an .msi file opens it through its shell file
            // association.
            System.IO.FileInfo file = new FileInfo(new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName + "\\xnafx40_redist.msi");
            Console.WriteLine(file.FullName);
            if (file.Exists)
            {
                try
                {
                    Process.Start(file.FullName);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Returns the file's whole contents, without trimming, or "" when the file is missing or
        /// cannot be read.
        /// </summary>
        internal static string GetExistingLicense()
        {
            string output = "";
            try
            {
                FileInfo file = new FileInfo(Config.SettingsPath + "\\33");

                if (file.Exists)
                {
                    StreamReader reader = new StreamReader(file.FullName);
                    output = reader.ReadToEnd();
                    reader.Close();
                }
            }
            catch (Exception)
            {
                output = "";
            }

            return output;
        }

        /// <summary>
        /// On the first call a new GUID is generated and saved, so later calls return the same
        /// text. If saving fails, "" is returned and the next call tries again with a fresh GUID.
        /// </summary>
        internal static string GetConsoleGUID()
        {
            string output = "";
            try
            {
                FileInfo file = new FileInfo(Config.SettingsPath + "\\12");

                if (file.Exists)
                {
                    StreamReader reader = new StreamReader(file.FullName);
                    output = reader.ReadToEnd();
                    reader.Close();
                }
                else
                {
                    output = Guid.NewGuid().ToString();
                    StreamWriter writer = new StreamWriter(file.FullName);
                    writer.Write(output);
                    writer.Close();
                }
            }
            catch (Exception)
            {
                output = "";
            }

            return output;
        }

        internal static long GetDriveSpace(string driveLetter)
        {
            foreach (var item in DriveInfo.GetDrives())
            {
                // DriveInfo.Name includes the trailing backslash, as in "C:\\", so the argument
                // must have that form: "c:\\" matches case-insensitively, while "C:" matches
                // nothing and gives -1.
                if (item.Name.ToUpper() == driveLetter.ToUpper())
                {
                    return item.AvailableFreeSpace;
                }
            }
            return -1;

        }

        internal static string GetSDCardDriveLetter()
        {
            foreach (var item in DriveInfo.GetDrives())
            {
                // IsReady is tested before VolumeLabel, because reading the label of a drive that
                // is not ready throws. The first removable drive with the fixed label, compared in
                // lower case, is returned by its root name, such as "E:\\". If none is found, the
                // method returns "".
                if (item.DriveType == DriveType.Removable && item.IsReady && item.VolumeLabel.ToLower() == "telletro")
                {
                    return item.Name;
                }
            }
            return "";
        }
    }
}

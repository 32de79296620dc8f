/*
 * Starts the console: sets up Config, installs XNA when it is missing, updates the software from
 * the server's manifest, then launches TELLETRO and the remote. Update asks for the manifest of
 * this licence and console GUID and compares each file with the installed directories.json. It
 * downloads what differs one file at a time, and moves the files into place only if no download
 * reported an error. An exception in Update is printed, and the launch goes ahead with what is
 * installed.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZenlaZo
{
    class Program
    {
        static void Main(string[] args)
        {
            new Config().Init();
            if (!Utilities.XNAInstalled())
            {
                Utilities.InstallXNA();
            }
            string license = Utilities.GetExistingLicense();
            string guid = Utilities.GetConsoleGUID();

            try
            {
                Update(license, guid);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            Utilities.LaunchTELLETRO(Config.SoftwarePath, args);
            Utilities.LaunchRemote(Config.SoftwarePath);
        }

        /// <summary>
        /// Downloads every file of the manifest that is new or changed into the download folder,
        /// and installs them only when all of them arrived.
        /// </summary>
        private static void Update(string license, string guid)
        {
            DownloadFiles downloader = new DownloadFiles();
            string manifest = "";
            string error = null;
            // Each finished download sets it and the loop below waits on it, so files come
            // strictly one after another; being auto-reset, it is ready again for the next file.
            AutoResetEvent completed = new AutoResetEvent(false);
            // The manifest test below comes straight after DownloadString, so it relies on this
            // handler having run before that call returns; otherwise manifest is still empty and
            // no update happens.
            downloader.OnStringCompleted += e => manifest = e.Result;
            downloader.OnDownloadCompleted += e =>
            {
                Console.WriteLine(e.UserState + ": " + (e.Error ?? "Completed"));
                // Only the first error is kept; later ones are just printed.
                error = error ?? e.Error;
                completed.Set();
            };
            downloader.OnDownloadProgress += (percentage, currentBytes, totalBytes) => Console.WriteLine(percentage + "% (" + currentBytes + " of " + totalBytes + " bytes)");

            downloader.DownloadString(new Uri(Config.RootURL + "download/manifest_alpha.php?console=" + license + "&guid=" + guid), "manifest");
            if (manifest == "")
            {
                Console.WriteLine("No manifest");
                return;
            }
            Directory.CreateDirectory(Config.SoftwarePath + "\\download");
            // The new manifest waits in the download folder until the end. If the update stops
            // early, the installed directories.json still describes the old files, and the next
            // run compares against it.
            File.WriteAllText(Config.SoftwarePath + "\\download\\directories.json", manifest);
            Structures.Directories directories = new Structures.Directories();
            directories.Load(Config.SoftwarePath + "\\download\\directories.json");
            Structures.Directories installed = new Structures.Directories();
            installed.Load(Config.SoftwarePath + "\\directories.json");

            string sdCard = Utilities.GetSDCardDriveLetter();
            List<Structures.FileForDownload> files = new List<Structures.FileForDownload>();
            foreach (Structures.DirectoryContent directory in directories.directories)
            {
                foreach (Structures.FileDetails file in directory.fileDetails)
                {
                    // External files are skipped while sdCard is empty. The File.Exists check
                    // below still fetches them on a later run with a card, though the copied
                    // manifest already lists them.
                    if (file.external && sdCard == "")
                    {
                        continue;
                    }
                    Structures.FileForDownload download = new Structures.FileForDownload(file.name, directory.path);
                    download.altURL = file.altURL;
                    download.bytes = file.bytes;
                    download.external = file.external;
                    download.encrypt = file.encrypt;
                    Structures.FileDetails old = installed.directories.Where(d => d.path == directory.path).SelectMany(d => d.fileDetails).FirstOrDefault(f => f.name == file.name);
                    // A file is fetched when it is new in its folder, when its version or size
                    // differ, or when the installed copy is gone: with the same version and bytes,
                    // a deleted file is still downloaded again.
                    if (old == null || old.version != file.version || old.bytes != file.bytes || !File.Exists(InstallFolder(download, sdCard) + "\\" + file.name))
                    {
                        files.Add(download);
                    }
                }
            }

            foreach (Structures.FileForDownload file in files)
            {
                Console.WriteLine("Downloading " + file.DirectoryPath + "\\" + file.name);
                Directory.CreateDirectory(Config.SoftwarePath + file.DownloadDirectoryPath);
                downloader.DownloadFile(new Uri(file.altURL), Config.SoftwarePath + file.DownloadDirectoryPath + "\\" + file.name, file.bytes, file.name);
                completed.WaitOne();
            }
            // With any error nothing is moved and the manifest is not copied; the files already
            // downloaded stay in the download folder.
            if (error != null)
            {
                Console.WriteLine("Update not installed: " + error);
                return;
            }

            if (files.Count > 0)
            {
                Utilities.CloseTELLETRO();
                Utilities.CloseRemote();
                foreach (Structures.FileForDownload file in files)
                {
                    string target = InstallFolder(file, sdCard) + "\\" + file.name;
                    Directory.CreateDirectory(InstallFolder(file, sdCard));
                    // File.Move fails when the target exists, so the old file is deleted first;
                    // Delete does nothing when there is none.
                    File.Delete(target);
                    File.Move(Config.SoftwarePath + file.DownloadDirectoryPath + "\\" + file.name, target);
                }
            }
            // Copied last and with overwrite, so the installed manifest changes only once every
            // file is in place.
            File.Copy(Config.SoftwarePath + "\\download\\directories.json", Config.SoftwarePath + "\\directories.json", true);
            Console.WriteLine("Update installed: " + files.Count + " files");
        }

        /// <summary>
        /// External files go to the SD card's Videos folder, where the Listener reads them.
        /// </summary>
        private static string InstallFolder(Structures.FileForDownload file, string sdCard)
        {
            if (file.external)
            {
                return sdCard + "\\Videos";
            }
            return Config.SoftwarePath + file.DirectoryPath;
        }
    }
}

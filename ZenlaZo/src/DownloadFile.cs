/*
 * Fetches remote content over HTTP and reports back through events instead of return values.
 * DownloadFile checks free disk space, then starts a worker thread that resumes or restarts a file
 * on disk. The thread streams the file in 16 KB chunks, raises OnDownloadProgress for each chunk
 * and finally raises OnDownloadCompleted, with any error text placed in DownloadFileArgs.Error.
 * DownloadString runs on the caller's thread and passes the body text to OnStringCompleted.
 * Handlers should be attached before a call, since some paths raise the events directly, and
 * DownloadFile callbacks arrive on the worker thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Drawing;
using System.Collections.Generic;

namespace ZenlaZo
{
    /// <summary>
    /// Carries results to the completion events: UserState echoes the caller's tag or key, Error
    /// stays null on success, and Result holds the text fetched by DownloadString, which is empty
    /// when the request failed.
    /// </summary>
    class DownloadFileArgs
    {
        internal string UserState;
        internal string Error;
        internal string Result = "";
    }

    class DownloadFiles
    {
        private object _lock = new object();

        /// <summary>
        /// Progress handlers receive a percentage clamped to 0–100, the bytes written so far
        /// including any resumed prefix, and the expected total.
        /// </summary>
        internal delegate void OnDownloadProgressDelegate(int percentage, long currentBytes, long totalBytes);
        internal event OnDownloadProgressDelegate OnDownloadProgress;
        internal delegate void DownloadCompletedDelegate(DownloadFileArgs e);
        internal event DownloadCompletedDelegate OnDownloadCompleted;

        internal delegate void OnStringCompletedDelegate(DownloadFileArgs e);
        internal event OnStringCompletedDelegate OnStringCompleted;

        // Define media file extensions, including both audio and image formats
        private static readonly List<string> mediaFileExtensions = new List<string> { ".mp3", ".mp4", ".avi", ".flv", ".mov", ".wmv", ".wav", ".wma", ".m4a", ".m4v", ".mkv", ".ogg", ".ogv", ".webm",
            ".aac", ".ac3", ".aiff", ".amr", ".ape", ".asf", ".asx", ".flac", ".m4b", ".m4p", ".m4r", ".mka", ".mlp", ".mpc", ".ofr", ".ofs", ".ra", ".tta", ".wv",
            ".3g2", ".3gp", ".3gp2", ".3gpp", ".3gpp2", ".avchd", ".avi", ".bdmv", ".evo", ".ivf", ".mkv", ".mod", ".mov", ".mp4", ".mpeg", ".mpg", ".mts", ".mxf", ".ogm", ".ogv",
            ".ps", ".ts", ".vob", ".webm", ".wm", ".wmv", ".wtv", ".xesc",
            // Image file extensions
            ".jpeg", ".jpg", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp", ".svg", ".heif", ".heic", ".raw", ".cr2", ".nef"
        };

        /// <summary>
        /// The match is exact and case-sensitive against FileInfo.Extension, so "clip.MP4" is not
        /// treated as media and is deleted rather than resumed.
        /// </summary>
        private bool IsMediaFile(FileInfo file)
        {
            // Check if the file extension matches any media type
            return mediaFileExtensions.Contains(file.Extension);
        }

        /// <summary>
        /// Downloads a file from web
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="filePath"></param>
        internal void DownloadFile(Uri uri, string filePath, long targetSize = -1, string userState = "")
        {
            // declare args
            DownloadFileArgs e = new DownloadFileArgs();
            e.UserState = userState;

            // check space
            long space = Utilities.GetDriveSpace(filePath.Substring(0, filePath.IndexOf("\\") + 1)); // returns the drive path for the specified file path and calculates how much space is available
            // The drive root is the path text up to and including the first backslash, so
            // "D:\data\a.mp4" gives "D:\". With 5,000,000 bytes free and a 4,500,000-byte target,
            // the check gives 5,548,576 > 5,000,000, so the download is refused before any thread
            // starts.
            if (targetSize + 1048576 > space) // 1MB buffer - why not
            {
                e.Error = "Insufficient Space On Drive (" + space + " free, " + targetSize + " required)";
                // This failure is reported synchronously on the calling thread, not on the worker.
                OnDownloadCompleted(e);
                return;
            }
            else
            {
                Console.WriteLine("Sufficient Space On Drive (" + space + " free, " + targetSize + " required)");
            }

            // run thread
            Thread t = new Thread(delegate ()
            {
                long start = 0;
                FileInfo file = new FileInfo(filePath);
                // Only existing media files are resumed. If the file's length already reaches
                // targetSize, it is reported complete without any request; otherwise its length
                // becomes the resume offset. With the default targetSize of -1, any existing media
                // file counts as complete. Non-media files are deleted, and a failed delete is
                // only logged.
                if (file.Exists && IsMediaFile(file))
                {
                    if (file.Length >= targetSize)
                    { 
                        Console.WriteLine("Already downloaded media file, skipping.");
                        OnDownloadCompleted(e);
                        return;
                    }
                    start = file.Length; // Resume for media files
                    Console.WriteLine("Resuming media file download at " + start);
                }
                else if (file.Exists)
                {
                    try {
                        Console.WriteLine("Deleting existing non-media file: " + filePath);
                        file.Delete();
                    } catch (Exception) {
                        Console.WriteLine("Error deleting file");
                    }
                }
                // request file headers
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(uri);
                // Sends a Range header asking for bytes from start to the end; with start 0 it
                // asks for the whole file.
                http.AddRange(start);
                try
                {

                    // Get the response back from the HTTP request
                    Console.WriteLine(uri.ToString());
                    WebResponse response = http.GetResponse();
                    // Append is used whenever a size is given and the server sent the requested
                    // range, which is what lets a resumed media file grow in place; when targetSize
                    // is -1, or the whole file comes back, Create truncates instead.
                    FileMode mode = FileMode.Append;
                    if (targetSize == -1)
                        mode = FileMode.Create;
                    // If the server ignores the range and answers with anything but 206, the body
                    // is the full file. The file is then rewritten from the beginning, and start
                    // is reset so progress counts from zero.
                    if (((HttpWebResponse)response).StatusCode != HttpStatusCode.PartialContent)
                    {
                        mode = FileMode.Create;
                        start = 0;
                    }

                    using (FileStream writer = new FileStream(filePath, mode))
                    {
                        using (Stream rf = response.GetResponseStream())
                        {
                            // Read chunks of the file in 16 KB segments and write them to disk
                            byte[] buffer = new byte[16384];
                            // Starting at 1 only lets the loop run the first time. The final Read
                            // returns 0, which writes nothing but still raises one last progress
                            // event.
                            int read = 1;
                            long current = 0;
                            while (read > 0)
                            {
                                read = rf.Read(buffer, 0, buffer.Length);
                                current += read;
                                writer.Write(buffer, 0, read);
                                writer.Flush();

                                // Progress includes the resumed prefix: with start 2,000,000,
                                // current 500,000 and targetSize 5,000,000, the result is 50. With
                                // targetSize -1 the ratio is negative and is clamped to 0.
                                int percentComplete = (int)((float)(start + current) / (float)targetSize * 100);
                                if (percentComplete < 0)
                                    percentComplete = 0;
                                else if (percentComplete > 100)
                                    percentComplete = 100;

                                if (OnDownloadProgress != null)
                                    OnDownloadProgress(percentComplete, start + current, targetSize);

                            }
                            writer.Close();

                            // Raised with Error null once the response stream is exhausted.
                            if (OnDownloadCompleted != null)
                                OnDownloadCompleted(e);
                        }
                    }
                }
                catch (WebException exc)
                {
                    e.Error = exc.Message;
                    // For a 404, the message becomes "Not Found: " plus the file path with the
                    // fixed download folder under the common application data folder removed,
                    // leaving a short relative name.
                    HttpWebResponse errorResponse = exc.Response as HttpWebResponse;
                    if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        Console.WriteLine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                        e.Error = "Not Found: " + filePath.Replace(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TELLETRO\\software\\download", "");
                    }
                    OnDownloadCompleted(e);
                    Console.WriteLine(exc.Message);
                    Console.WriteLine(exc.StackTrace);
                }
                catch (Exception exc)
                {
                    // Any other failure, including file I/O errors, also reaches
                    // OnDownloadCompleted, carrying the exception message.
                    e.Error = exc.Message;
                    OnDownloadCompleted(e);
                    Console.WriteLine(exc.Message);
                    Console.WriteLine(exc.StackTrace);
                }
            });

            // start thread
            t.Start();
        }

        /// <summary>
        /// Blocks the calling thread until the whole body has been read. Caching is disabled so
        /// each call fetches fresh text.
        /// </summary>
        internal void DownloadString(Uri uri, string key)
        {
            DownloadFileArgs e = new DownloadFileArgs();
            e.UserState = key;

            string result = "";
            try
            {
                HttpWebResponse response = null;
                WebRequest request;
                request = WebRequest.Create(uri);
                request.Method = "GET";
                request.ContentType = "text/plain";
                request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);

                response = (HttpWebResponse)request.GetResponse();

                result = new StreamReader(response.GetResponseStream()).ReadToEnd();

                if (response != null)
                    response.GetResponseStream().Close();
            }
            catch (Exception exc)
            {
                // After this, execution continues past the catch, so OnStringCompleted is also
                // raised with the same args carrying Error and an empty Result.
                e.Error = exc.Message;
                OnDownloadCompleted(e);
                Console.WriteLine(exc.Message);
            }

            e.Result = result;
            OnStringCompleted(e);
        }

    }
}

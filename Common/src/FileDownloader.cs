/*
 * Streams a URL to a local file while reporting progress through a callback. DownloadFile waits
 * only for headers, creates the destination directory and file, then starts ObserveProgress
 * without awaiting it. That loop polls the growing file every 100 ms and reports Downloading while
 * CopyToAsync runs. After the copy the token is cancelled, ending the poll at its next check, and
 * the callback receives 100 with Complete. Any exception instead cancels, closes the file and
 * reports 0 with Error.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
    public class FileDownloader
    {
        public enum State
        {
            Idle,
            Downloading,
            Complete,
            Error,
        }

        private static readonly HttpClient httpClient = new HttpClient();

        public async Task<State> DownloadFile(string sourceUrl, string destinationPath, Action<double,State> progressCallback) {
            var tokenSource = new CancellationTokenSource();
            FileStream file = null;
            try
            {
                var response = await httpClient.GetAsync(sourceUrl,
                    HttpCompletionOption.ResponseHeadersRead);

                response.EnsureSuccessStatusCode();

                var dirInfo = new FileInfo(destinationPath).Directory;

                if(!dirInfo.Exists)
                {
                    dirInfo.Create();
                }

                file = File.Create(destinationPath);

                int totalBytes;
                // If the header value does not parse, TryParse leaves totalBytes at 0.
                int.TryParse(System.Linq.Enumerable.FirstOrDefault(response.Content.Headers.GetValues("Content-Length")), out totalBytes);

                ObserveProgress(totalBytes, file, tokenSource.Token, progressCallback);
                await response.Content.CopyToAsync(file);
                file.Close();
                tokenSource.Cancel();
                progressCallback.Invoke(100, FileDownloader.State.Complete);
                return FileDownloader.State.Complete;
            }
            catch (Exception)
            {
                tokenSource.Cancel();
                if(file != null)
                {
                    file.Close();
                }
                progressCallback.Invoke(0, FileDownloader.State.Error);
                return FileDownloader.State.Error;
            }
        }

        public async Task ObserveProgress(long totalBytes, Stream destination, CancellationToken token, Action<double,State> progressCallback)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(100);
                    token.ThrowIfCancellationRequested();


                    // Bytes written so far as a percentage of Content-Length: 512 of 2048 gives
                    // 25.
                    var percent = (double)destination.Length*100 / totalBytes;
                    progressCallback.Invoke(percent,FileDownloader.State.Downloading);
                }
            }
            catch (Exception)
            {
                // The cancellation thrown above lands here, so the loop ends quietly once the copy
                // finishes or fails.
                System.Console.WriteLine("DownloadManager.ObserveProgress Exit");
            }
        }
    }
}

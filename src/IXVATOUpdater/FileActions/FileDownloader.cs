/*
 * Fetches one file by relative path from a base URL into the same relative path under a work
 * directory, retrying up to a fixed count. Backslashes in the path become URL slashes, and the
 * local parent folder is created first. Is404 records whether the most recent failed attempt was
 * an HTTP 404. This lets a caller tell a file missing on the server from other errors.
 */
using System;
using System.IO;
using System.Net;

namespace KKMWatcher.IXVATOUpdater.FileActions
{
    public class FileDownloader
    {
        private readonly string _baseUrl;
        private readonly string _workDirectory;
        private readonly int _retry;

        public bool Is404 { get; private set; } = false;

        public FileDownloader(string baseUrl, string workDirectory, int retry)
        {
            _baseUrl = baseUrl;
            
            _workDirectory = workDirectory;
            _retry = retry;
        }

        public bool Download(string relativePath)
        {
            int retryCounter = 0;
            var remoteUriStr = Uri.EscapeUriString(_baseUrl + relativePath.Replace("\\", "/"));
            var parentDir = Path.Combine(_workDirectory, Path.GetDirectoryName(relativePath));
            // For a bare file name GetDirectoryName is empty, so the parent is the work directory
            // itself.
            Directory.CreateDirectory(parentDir);
            // With a retry count of zero or less no attempt is made and the method returns false.
            while (retryCounter < _retry)
            {
                Log.Debug(this, "Try download file " + remoteUriStr + " to " + Path.Combine(_workDirectory, relativePath) +
                                (retryCounter > 0 ? " retry " + retryCounter : ""));
                try
                {
                    using (var client = new WebClient())
                    {
                        // Reset on every attempt so the flag reflects only the latest result; a
                        // success leaves it false.
                        Is404 = false;
                        client.DownloadFile(new Uri(remoteUriStr), Path.Combine(_workDirectory, relativePath));
                    }
                    return true;
                }
                catch (WebException we)
                {
                    Log.Debug(this, "Can't download file " + remoteUriStr + " exception: " +
                                    we.GetBaseException().Message);
                    if (we.Status == WebExceptionStatus.ProtocolError && we.Response != null)
                    {
                        var response = (HttpWebResponse) we.Response;
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            Is404 = true;
                    }
                }
                retryCounter++;
            }
            return false;
        }
    
    }
}

/*
 * Updates an existing local file in place with the rsync algorithm over HTTP. It computes a
 * librsync signature of the local copy and posts it to the remote URL for the same relative path.
 * The response body is a delta, which is applied to the local content. The patched result then
 * overwrites the file. Web errors lead to another attempt, up to the retry count; a missing local
 * file is refused at once, since there is nothing to patch.
 */
using System;
using System.IO;
using System.Net;
using librsync.net;


namespace KKMWatcher.IXVATOUpdater.FileActions
{
    public class FileRsyncer
    {
        private readonly string _baseUrl;
        private readonly string _workDirectory;
        private readonly int _retry;

        public FileRsyncer(string baseUrl, string workDirectory, int retry)
        {
            _baseUrl = baseUrl;
            _workDirectory = workDirectory;
            _retry = retry;
        }

        public bool Download(string relativePath)
        {
            int retryCounter = 0;
            var remoteUriStr = Uri.EscapeUriString(_baseUrl + relativePath.Replace("\\", "/"));
            var localFilePath = Path.Combine(_workDirectory, relativePath);
            // Callers rely on this quick false to fall back to a full download for files not yet
            // present.
            if (!File.Exists(localFilePath))
            {
                Log.Debug(this, "Can't rsync none existing file " + Path.Combine(_workDirectory, relativePath));
                return false;
            }
            while (retryCounter < _retry)
            {
                Log.Debug(this, "Try rsync file " + remoteUriStr + " to " + Path.Combine(_workDirectory, relativePath) +
                                (retryCounter > 0 ? " retry " + retryCounter : ""));
                try
                {
                    using (var client = new WebClient())
                    using(var source = new MemoryStream())
                    using (var localFileStream = File.Open(localFilePath, FileMode.Open, FileAccess.Read))
                    using (var signature = Librsync.ComputeSignature(localFileStream))
                    {
                        signature.CopyTo(source);
                        source.Seek(0, SeekOrigin.Begin);
                        // UploadData sends the signature bytes with WebClient's default POST
                        // method and returns the response body, which is used as the delta.
                        var deltaArray = client.UploadData(remoteUriStr, source.ToArray());
                        using (var delta = new MemoryStream(deltaArray))
                        {
                            // The delta is applied against the original content, and computing the
                            // signature read the stream to its end, so it is rewound first.
                            localFileStream.Seek(0, SeekOrigin.Begin);
                            using (var newFile = Librsync.ApplyDelta(localFileStream, delta))
                            using (var destination = new MemoryStream())
                            {
                                // The patched content is buffered fully in memory and the read
                                // handle closed before the same path is reopened with
                                // FileMode.Create. Truncating the file while it is still the
                                // delta's basis would corrupt the output.
                                newFile.CopyTo(destination);
                                localFileStream.Dispose();
                                destination.Seek(0, SeekOrigin.Begin);
                                using (var fileStream = File.Open(localFilePath, FileMode.Create, FileAccess.Write))
                                {
                                    destination.CopyTo(fileStream);
                                }
                            }    
                        }
                    }
                    return true;
                }
                catch (WebException we)
                {
                    Log.Debug(this, "Can't download file " + remoteUriStr + " exception: " + we.GetBaseException().Message);
                    if (we.Status == WebExceptionStatus.ProtocolError && we.Response != null)
                    {
                        var response = (HttpWebResponse)we.Response;
                        try
                        {
                            // Logs only the first line of the error body for diagnosis; failure to
                            // read it is itself only logged.
                            using (var sr = new StreamReader(response.GetResponseStream()))
                            {
                                var responseBody = sr.ReadLine();
                                Log.Debug(this, "Server response: " + responseBody);
                            }
                        }
                        catch (Exception)
                        {
                            Log.Debug(this, "Can't get server response!");
                        }
                    }
                }
                // Only WebException is caught; an IO or librsync error escapes the loop to the
                // caller without further retries.
                retryCounter++;
            }
            return false;
        }
    
    }
}

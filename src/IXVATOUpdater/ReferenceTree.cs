/*
 * Keeps a local reference folder identical to the server's published file set. Each pass downloads
 * the FCIV checksum list, preferring a personal URL and falling back to the common one only on a
 * 404. It then parses the list and compares the folder against it. Incorrect files are patched by
 * rsync or, failing that, downloaded whole; entries reported as excess are erased, and a second
 * comparison confirms the result. LastSigDbUsed holds the parsed list once parsing succeeds, even
 * if later steps fail.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using KKMWatcher.IXVATOUpdater.FcivFormat;
using KKMWatcher.IXVATOUpdater.FcivFormat.Models;
using KKMWatcher.IXVATOUpdater.FileActions;

namespace KKMWatcher.IXVATOUpdater
{
    public class ReferenceTree
    {
        private const int DownloadRetry = 3;

        private readonly string _baseDirectory;
        private readonly UrlBuilder _urlBuilder;
        private readonly FcivDeserializer _deserializer;
        private readonly string _sigDbFileName;

        public Fciv LastSigDbUsed { get; private set; }


        /// <summary>
        /// Both are rebuilt by each SetupDownloader call and point at whichever source served the
        /// checksum list, so every file in a pass comes from that same source.
        /// </summary>
        private FileDownloader currentDownloader;
        private FileRsyncer currentRsyncer;

        public ReferenceTree(
            string baseDirectory, 
            UrlBuilder urlBuilder,
            FcivDeserializer deserializer,
            string sigDbFileName)
        {
            _baseDirectory = baseDirectory;
            _urlBuilder = urlBuilder;
            _deserializer = deserializer;
            _sigDbFileName = sigDbFileName;
            Directory.CreateDirectory(_baseDirectory);
        }

        public bool EnsureUpToDate()
        {
            // Cleared first so a pass that fails before parsing does not leave the previous list
            // visible.
            LastSigDbUsed = null;

            if (!SetupDownloader())
                return false;

            Fciv sigDb;
            if (
                !_deserializer.TryDeserialize(out sigDb,
                    Path.Combine(_baseDirectory, _sigDbFileName)))
            {
                Log.Debug(this, "Can't deserialise fciv from " + Path.Combine(_baseDirectory, _sigDbFileName) + ", update is stoped");
                return false;
            }

            LastSigDbUsed = sigDb;

            var checker = new DirectoryChecker(_baseDirectory);
            List<string> excessFiles;
            List<string> incorrectFiles;
            if (!checker.Check(out excessFiles, out incorrectFiles, sigDb))
            {
                // Rsync is tried first because it transfers only changes. A file missing locally
                // makes rsync return false at once and goes straight to a full download. A file
                // that fails both aborts the pass before any excess file is touched.
                if (incorrectFiles != null && incorrectFiles.Count > 0)
                    foreach (var filePath in incorrectFiles)
                        if(!currentRsyncer.Download(filePath))
                            if (!currentDownloader.Download(filePath))
                            {
                                Log.Debug(this, "Can't download file " + filePath + ", update is stoped");
                                return false;
                            }
                if (excessFiles != null && excessFiles.Count > 0)
                {
                    var eraser = new FileEarser(_baseDirectory);
                    foreach (var excessFile in excessFiles)
                        if (!eraser.TryErase(excessFile))
                        {
                            Log.Debug(this, "Can't remove excess file " + excessFile + ", update is stoped");
                            return false;
                        }
                }
                // The second comparison catches anything the downloads and deletions did not
                // resolve, and its lists are logged for diagnosis.
                if (!checker.Check(out excessFiles, out incorrectFiles, sigDb))
                {
                    Log.Debug(this, "The Reference tree is still inconsistent, incorrect files:");
                    foreach (var incorrectFile in incorrectFiles)
                        Log.Debug(this, incorrectFile);
                    Log.Debug(this, "excess files:");
                    foreach (var excessFile in excessFiles)
                        Log.Debug(this, excessFile);
                    Log.Debug(this, "update is stoped");
                    return false;
                }
            }
            return true;
        }

 

        private bool SetupDownloader()
        {
            currentDownloader = new FileDownloader(
                _urlBuilder.PersonalBaseUrl,
                _baseDirectory,
                DownloadRetry);

            currentRsyncer = new FileRsyncer(
                _urlBuilder.RsyncPersonalBaseUrl,
                _baseDirectory,
                DownloadRetry);

            // Only a 404 on the personal list triggers the common fallback. Any other failure
            // stops the pass, so a network error never switches this install to the common source.
            if (!currentDownloader.Download(_sigDbFileName))
            {
                if(!currentDownloader.Is404)
                {
                    Log.Debug(this, "Non 404 error while fetching personal " + _sigDbFileName + ", update is stopped");
                    return false;
                }
                Log.Debug(this, "No presonal update found at " + _urlBuilder.PersonalBaseUrl + ", try common");

                // Downloader and rsyncer are replaced together so both target the common source
                // for the rest of the pass.
                currentDownloader = new FileDownloader(
                    _urlBuilder.CommonBaseUrl,
                    _baseDirectory,
                    DownloadRetry);
     

                currentRsyncer = new FileRsyncer(
                    _urlBuilder.RsyncCommonBaseUrl,
                    _baseDirectory,
                    DownloadRetry);



                if (!currentDownloader.Download(_sigDbFileName))
                {
                    Log.Debug(this, "Failed to get common " + _sigDbFileName + ", update is stoped");
                    return false;
                }
            }
            return true;
        }
    }
}

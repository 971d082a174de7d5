/*
 * Drives one update pass in two steps. It first brings a reference copy in an update subfolder in
 * line with a downloaded checksum list. It then syncs the installed files in the base directory
 * against that same list and calls the restart callback when the working tree asks for one. The
 * working tree is touched only when the reference step succeeds, and it reuses the list that step
 * parsed.
 */
using System;
using System.IO;
using KKMWatcher.IXVATOUpdater.FcivFormat;

namespace KKMWatcher.IXVATOUpdater
{
    public class IXVATOUpdater
    {
        private const string UpdateDirPrefix = "update";
        private const string DbFileName = "dbxml.xml";

        private readonly Action _restartAction;

        private readonly ReferenceTree _referenceTree;
        private readonly WorkingTree _workingTree;

        public IXVATOUpdater(
            string baseDirectory,
            UrlBuilder urlBuilder,
            Action restartAction)
        {
            _restartAction = restartAction;
            if (!File.Exists(Path.Combine(baseDirectory, "NLog.dll")))
                throw new ArgumentException("Dont't have NLog.dll in path " + baseDirectory);


            var deserializer = new FcivDeserializer
            {
                CutOffPrefix = @".\" + UpdateDirPrefix + @"\"
            };
            _referenceTree = new ReferenceTree(Path.Combine(baseDirectory, UpdateDirPrefix), urlBuilder, deserializer, DbFileName);
            _workingTree = new WorkingTree(baseDirectory, Path.Combine(baseDirectory, UpdateDirPrefix));
        }

        public void EnsureUpToDate()
        {
            if (_referenceTree.EnsureUpToDate())
            {
                Log.Debug(this, "Reference tree is up to date, check working tree");
                // Passing the reference tree's parsed list keeps both trees judged against the
                // same checksums within one pass.
                if(!_workingTree.EnsureSyncedWithReference(_referenceTree.LastSigDbUsed))
                    Log.Debug(this, "Working tree is still not up to date");
                else Log.Debug(this, "Both trees are up to date");

                // Checked regardless of the sync result: excess entries may have been moved aside
                // before the final check failed, and the flag can still be set then.
                if (_workingTree.IsRestartNecessary)
                {
                    Log.Debug(this, "Restart is necessary, take restart action ");
                    _restartAction?.Invoke();
                }
            }
            else
                Log.Debug(this, "Reference tree isn't up to date, keep calm, try later");
        }
    }
}

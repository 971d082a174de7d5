/*
 * Brings the installed files in a base directory in line with a checksum list. It copies
 * replacements from the reference folder and removes excess entries, skipping protected paths such
 * as the data, update and Exchange prefixes and uninstall.exe. IsRestartNecessary is set when a
 * pass replaced or moved aside something and finished with no incorrect files left.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KKMWatcher.IXVATOUpdater.FcivFormat;
using KKMWatcher.IXVATOUpdater.FcivFormat.Models;
using KKMWatcher.IXVATOUpdater.FileActions;

namespace KKMWatcher.IXVATOUpdater
{
    public class WorkingTree
    {
        private readonly string _baseDirectory;
        private readonly string _referenceDirectory;

        public bool IsRestartNecessary { get; private set; }

        public WorkingTree(string baseDirectory, string referenceDirectory)
        {
            _baseDirectory = baseDirectory;
            _referenceDirectory = referenceDirectory;
        }

        public bool EnsureSyncedWithReference(Fciv currentSigDb)
        {
            var checker = new DirectoryChecker(_baseDirectory)
            {
                IgnorePredicate = IsProtected
            };
            IsRestartNecessary = false;
            List<string> excessFiles;
            List<string> incorrectFiles;

            if (!checker.Check(out excessFiles, out incorrectFiles, currentSigDb))
            {
                if (incorrectFiles != null && incorrectFiles.Count > 0)
                {
                    var changer = new FileChanger(_baseDirectory, _referenceDirectory);
                    // Any stops at the first file that cannot be changed, so later files stay as
                    // they were and the restart flag stays false.
                    if (incorrectFiles.Any(ifn => !changer.Change(ifn)))
                        return false;

                    IsRestartNecessary = true;
                }

                if (excessFiles != null && excessFiles.Count > 0)
                {
                    var eraser = new FileEarser(_baseDirectory);
                    // An excess entry that cannot be deleted is renamed to .bak instead. Only a
                    // successful rename sets the restart flag, and entries that resist both are
                    // left for the final check to report.
                    foreach (var excessFileName in excessFiles)
                        if (!eraser.TryErase(excessFileName))
                            if (eraser.TryMove(excessFileName))
                                IsRestartNecessary = true;
                }
                var checkResult = checker.Check(out excessFiles, out incorrectFiles, currentSigDb);
                // Restart is cancelled while incorrect files remain; leftover excess entries alone
                // still allow it.
                if (incorrectFiles.Count != 0) IsRestartNecessary = false;
                return checkResult;
            }
            return true;
        }

        private bool IsProtected(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return false;
            // Leading dots and backslashes are stripped so .\data\x and data\x match alike. The
            // prefix tests ignore case, so a name such as Database.db or updater.exe also counts
            // as protected.
            relativePath = relativePath.TrimStart('.', '\\');
            if (relativePath.StartsWith("data", true, CultureInfo.CurrentCulture))
                return true;
            if (relativePath.StartsWith("update", true, CultureInfo.CurrentCulture))
                return true;
            if (relativePath.StartsWith("Exchange", true, CultureInfo.CurrentCulture))
                return true;
            if (relativePath.Equals("uninstall.exe"))
                return true;
            return false;
        }
    }
}

/*
 * Compares a directory tree on disk against a parsed signature list. Listed entries that fail the
 * per-file check are reported as incorrect. A file or folder on disk is reported as excess unless
 * it is listed, is an ancestor folder of a listed entry, or matches IgnorePredicate. All paths are
 * handled relative to the base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KKMWatcher.IXVATOUpdater.FcivFormat;
using KKMWatcher.IXVATOUpdater.FcivFormat.Models;

namespace KKMWatcher.IXVATOUpdater
{
    public class DirectoryChecker
    {
        private readonly string _baseDirectory;

        public Predicate<string> IgnorePredicate { get; set; }

        public DirectoryChecker(string baseDirectory)
        {
            _baseDirectory = baseDirectory;
        }

        public bool Check(out List<string> excessFilesList, out List<string> incorrectFilesList, Fciv signDb)
        {
            // A null predicate is replaced for good with one that ignores nothing.
            if (IgnorePredicate == null) IgnorePredicate = s => false;

            excessFilesList = new List<string>();

            FileEntryChecker fileEntryChecker = new FileEntryChecker(_baseDirectory);
            incorrectFilesList = new List<string>();            

            var filesAndDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in signDb.FileEntries)
            {
                if (!fileEntryChecker.IsCorrect(entry)) incorrectFilesList.Add(entry.Name);
                filesAndDirs.Add(entry.Name);
                
                // Adds every ancestor folder so that folders holding listed files are not
                // reported. For example, "lib\x\a.dll" adds "lib\x" and then "lib"; after that
                // GetDirectoryName returns an empty string and the loop ends.
                var dirName = Path.GetDirectoryName(entry.Name);
                while (!string.IsNullOrEmpty(dirName))
                {
                    filesAndDirs.Add(dirName);
                    dirName = Path.GetDirectoryName(dirName);
                }
            }
            
            DirectoryInfo rootDirectory = new DirectoryInfo(_baseDirectory);
            // The +1 skips the separator after the root: with root "C:\app" (6 chars),
            // "C:\app\lib\a.dll" becomes "lib\a.dll".
            int cutLen = rootDirectory.FullName.Length + 1;
            // A lambda cannot capture an out parameter, so the lambda reaches the list through
            // this local copy of the reference.
            var list = excessFilesList;

            
            WalkDirectoryTree(rootDirectory, fod =>
            {
                var relativePath = fod.Substring(cutLen);
                // Names are compared ignoring case, as the file system does.
                if (!filesAndDirs.Contains(relativePath) && !IgnorePredicate(relativePath))
                    list.Add(relativePath);
            });           

            // True only when nothing is excess and every listed entry passed.
            return excessFilesList.Count == 0 && incorrectFilesList.Count == 0;
        }

        /// <summary>
        /// Visits a folder's files first, then each subfolder followed by its contents, and passes
        /// full paths to the action.
        /// </summary>
        public void WalkDirectoryTree(DirectoryInfo root, Action<string> onFileOrDirAction)
        {
            if (onFileOrDirAction == null) return;

            FileInfo[] files = null;
            DirectoryInfo[] subDirs = null;

            try {
                files = root.GetFiles("*.*");
            }
            catch (UnauthorizedAccessException) {
                // ignored            
            }
            catch (DirectoryNotFoundException) {
                // ignored            
            }

            // If a folder's files cannot be read, its subfolders are not walked either.
            if (files != null)
            {
                foreach (FileInfo fi in files)                
                {                	
                	onFileOrDirAction(fi.FullName);
                }

                subDirs = root.GetDirectories();
                foreach (DirectoryInfo dirInfo in subDirs)
                {
					onFileOrDirAction(dirInfo.FullName);
                    WalkDirectoryTree(dirInfo, onFileOrDirAction);
                }                
            }
        }
    }
}

/*
 * Removes or sidelines entries under a base directory, given by relative path. TryErase deletes a
 * file or a whole directory tree. TryMove renames the entry to a .bak sibling, replacing any older
 * backup. Both swallow exceptions and judge success by checking the file system afterward, so a
 * partial deletion still reports false.
 */
using System;
using System.IO;

namespace KKMWatcher.IXVATOUpdater.FileActions
{
    public class FileEarser
    {
        private readonly string _baseDirectory;
        public FileEarser(string baseDirectory)
        {
            _baseDirectory = baseDirectory;
        }

        public bool TryErase(string relativePath)
        {
            var absolutePath = Path.Combine(_baseDirectory, relativePath);
            try
            {
                if (Directory.Exists(absolutePath))
                    DeleteDirectory(absolutePath);
                else if (File.Exists(absolutePath))
                    File.Delete(absolutePath);

            }
            catch (Exception e)
            {
                Log.Debug(this, "Can't remove file " + absolutePath + " because of " + e.Message);
            }
                
            // A path that never existed counts as erased, so the result is true for it.
            return !(File.Exists(absolutePath) || Directory.Exists(absolutePath));
        }

        public bool TryMove(string relativePath)
        {
            var absolutePath = Path.Combine(_baseDirectory, relativePath);
            var backup = absolutePath + ".bak";
            Log.Debug(this, "trying to rename file " + absolutePath + " to " + backup);
            try
            {
                if (File.Exists(absolutePath))
                {
                    if (File.Exists(backup))
                        File.Delete(backup);
                    File.Move(absolutePath, backup);
                }
                else if (Directory.Exists(absolutePath))
                {
                    if (Directory.Exists(backup))
                        DeleteDirectory(backup);
                    Directory.Move(absolutePath, backup);
                }
                    
            }
            catch (Exception e)
            {
                Log.Debug(this, "Filed to rename file " + absolutePath + " reason: " + e.Message);
            }
            // Success needs the original gone and a backup present, so a path that existed neither
            // before nor after returns false.
            return !(File.Exists(absolutePath) || Directory.Exists(absolutePath)) && (File.Exists(backup) || Directory.Exists(backup));
        }


        /// <summary>
        /// Recurses depth-first: files go first, then each subdirectory, then the now-empty folder
        /// itself.
        /// </summary>
        public void DeleteDirectory(string targetDir)
        {
            string[] files = Directory.GetFiles(targetDir);
            string[] dirs = Directory.GetDirectories(targetDir);

            foreach (var file in files)
            {
                // Resetting attributes to Normal lets read-only files be deleted. The
                // non-recursive Directory.Delete then only succeeds once every child has gone.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(targetDir, false);
        }
    }
}

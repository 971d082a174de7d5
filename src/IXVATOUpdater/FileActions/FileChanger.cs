/*
 * Copies one file from a reference directory over the same relative path in a base directory,
 * creating the destination folder first. If a plain overwrite fails with an IO error, the existing
 * file is renamed to .bak and the copy is retried. If that also fails, the backup is moved back
 * when no destination is left. The boolean result reports whether the destination was replaced,
 * except that one named DLL is reported as success even when it was not.
 */
using System;
using System.IO;

namespace KKMWatcher.IXVATOUpdater.FileActions
{
    public class FileChanger
    {
        private readonly string _baseDirectory;
        private readonly string _referenceDirectory;

        public FileChanger(string baseDirectory, string referenceDirectory)
        {
            _baseDirectory = baseDirectory;
            _referenceDirectory = referenceDirectory;
        }

        public bool Change(string relativePath)
        {
            var absoluteSource = Path.Combine(_referenceDirectory, relativePath);
            var absoluteDestination = Path.Combine(_baseDirectory, relativePath);
            var destinationParentPath = Path.GetDirectoryName(absoluteDestination);
            // A null or empty parent, as for a path at a root, is skipped; an existing folder is
            // left alone.
            if (!(string.IsNullOrEmpty(destinationParentPath) || Directory.Exists(destinationParentPath)))
                Directory.CreateDirectory(destinationParentPath);
            try
            {
                File.Copy(absoluteSource, absoluteDestination, true);
            }
            catch (FileNotFoundException fnfe)
            {
                // This handler must come before the IOException one, because FileNotFoundException
                // derives from IOException and would otherwise take the rename path.
                Log.Debug(this, "FileNotFound while copy " + absoluteSource + " " + absoluteDestination + " " + fnfe.Message + " " + fnfe.StackTrace);
                return false;
            }
            catch (IOException ioe)
            {
                Log.Debug(this, "IOException while change " + absoluteDestination + " " + ioe.Message + " try to rename");
                // Renaming frees the destination name, so the retried copy creates a new file
                // instead of overwriting the existing one.
                var backup = absoluteDestination + ".bak";
                try
                {
                    if (File.Exists(backup))
                        File.Delete(backup);
                    File.Move(absoluteDestination, backup);
                    File.Copy(absoluteSource, absoluteDestination, true);
                }
                catch (Exception e)
                {
                    Log.Debug(this, "Can't change file " + absoluteSource + " " + absoluteDestination + " " + e.Message + " " + e.StackTrace);
                    // Only restores the backup when the retry left no destination file, so a
                    // failure never removes the installed copy.
                    if (!File.Exists(absoluteDestination) && File.Exists(backup))
                        File.Move(backup, absoluteDestination);
                    // For this DLL a failed replacement still returns true, letting the caller
                    // carry on with the remaining files.
                    if (absoluteSource.EndsWith("ComExchangeProducer.dll"))
                    {
                        Log.Debug(this, "ComExchangeProducer.dll - return true for the update continuation");
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Debug(this, "Something goes wrong, " + absoluteSource + " " + absoluteDestination + " " + e.Message + " " + e.StackTrace);
                return false;
            }
            return true;
        }
    }
}

/*
 * Decides whether one file under a base directory matches an FCIV entry. It hashes the file with
 * MD5 and compares the bytes with the entry's Base64-decoded reference digest.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using KKMWatcher.IXVATOUpdater.FcivFormat.Models;

namespace KKMWatcher.IXVATOUpdater.FcivFormat
{
    public class FileEntryChecker
    {
        private readonly string _baseDirectory;

        public FileEntryChecker(string baseDirectory)
        {
            _baseDirectory = baseDirectory;
        }

        public bool IsCorrect(FileEntry fileEntry)
        {
            // The digest is decoded before the existence check, so a malformed or null MD5 value
            // throws out of this method instead of returning false.
            var referenceChecksum = Convert.FromBase64String(fileEntry.MD5);
            var fileName = Path.Combine(_baseDirectory, fileEntry.Name);
            if (!File.Exists(fileName))
                return false;
            byte[] localChecksum;
            using(var md5 = MD5.Create())
            {
                try
                {
                    using (var fileStream = File.OpenRead(fileName))
                    {
                        localChecksum = md5.ComputeHash(fileStream);
                    }
                }
                catch (Exception e)
                {
                    // Open and read failures are logged and count as a mismatch instead of
                    // propagating.
                    Log.Debug(this, "Can't check file " +fileEntry.Name + " " + e.Message);
                    return false;
                }
            }
            return referenceChecksum.SequenceEqual(localChecksum);
        }
    }
}

/*
 * Checks that ApplyDelta rebuilds the new file from a delta that rdiff makes against
 * ComputeSignature's output, and that a delta with another magic is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using librsync.net;
using Xunit;

namespace KKMWatcher.Tests
{
    public class LibrsyncTests
    {
        [Fact]
        public void DeltaFromRdiffAgainstOurSignatureRebuildsTheNewFile()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var old = new byte[20000];
            new Random(7).NextBytes(old);
            var changed = (byte[]) old.Clone();
            // Zeroes 300 bytes inside the fifth 2048-byte block and cuts 500 bytes from the end.
            // Most blocks still match, so the delta must mix copies from the basis with literals.
            Array.Copy(new byte[300], 0, changed, 9000, 300);
            Array.Resize(ref changed, 19500);

            using (var signature = Librsync.ComputeSignature(new MemoryStream(old)))
            using (var file = File.Create(Path.Combine(dir, "old.sig")))
                signature.CopyTo(file);
            File.WriteAllBytes(Path.Combine(dir, "new"), changed);
            var rdiff = Process.Start(new ProcessStartInfo("rdiff", "delta old.sig new delta") { WorkingDirectory = dir, UseShellExecute = false });
            rdiff.WaitForExit();
            Assert.Equal(0, rdiff.ExitCode);

            using (var delta = File.OpenRead(Path.Combine(dir, "delta")))
            using (var rebuilt = Librsync.ApplyDelta(new MemoryStream(old), delta))
            {
                var result = new MemoryStream();
                rebuilt.CopyTo(result);
                Assert.Equal(changed, result.ToArray());
            }
            // The delta must stay under a quarter of the old size, which holds only if rdiff
            // matched the unchanged blocks through the computed signature.
            Assert.True(new FileInfo(Path.Combine(dir, "delta")).Length < old.Length / 4);
        }

        [Fact]
        public void DeltaWithWrongMagicThrows()
        {
            // Four bytes that differ from DeltaMagic, then an end command. The magic check throws
            // before any command is read.
            var delta = new MemoryStream(new byte[] { 0x72, 0x73, 0x01, 0x36, 0x00 });
            Assert.Throws<InvalidDataException>(() => Librsync.ApplyDelta(new MemoryStream(), delta));
        }
    }
}

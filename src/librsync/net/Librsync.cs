/*
 * Builds librsync signatures of local data and rebuilds new data from librsync deltas, both as
 * in-memory streams. ComputeSignature reads the input in fixed blocks and writes a weak rolling
 * sum and a BLAKE2b sum for each block. ApplyDelta reads one command byte at a time and copies
 * either literal bytes from the delta or ranges of the basis into the output.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto.Digests;

namespace librsync.net
{
    /// <summary>
    /// librsync's signature and delta formats (as Debian's rdiff reads and writes them): the
    /// signature of a local file goes to the websync server, and the delta it answers rebuilds the
    /// new file from the local one. All integers are big-endian.
    /// </summary>
    public static class Librsync
    {
        /// <summary>
        /// BLAKE2b strong sums with the classic rolling checksum.
        /// </summary>
        private const uint SignatureMagic = 0x72730137;
        private const uint DeltaMagic = 0x72730236;
        private const int BlockLength = 2048;
        private const int StrongSumLength = 32;

        /// <summary>
        /// The output is a 12-byte header and then 36 bytes per block. A 20000-byte input gives ten
        /// blocks, the last one 1568 bytes long, so 372 bytes in all; an empty input gives the
        /// header alone.
        /// </summary>
        public static Stream ComputeSignature(Stream input)
        {
            var signature = new MemoryStream();
            WriteInt(signature, SignatureMagic);
            WriteInt(signature, BlockLength);
            WriteInt(signature, StrongSumLength);

            var block = new byte[BlockLength];
            var strongSum = new byte[StrongSumLength];
            int length;
            while ((length = ReadBlock(input, block)) > 0)
            {
                // s1 adds each byte plus 31 and s2 adds each running s1. Only the low 16 bits of
                // each are kept, with s2 in the high half, so a block of one zero byte gives
                // 0x001F001F.
                uint s1 = 0, s2 = 0;
                for (var i = 0; i < length; i++)
                {
                    s1 += block[i] + 31u;
                    s2 += s1;
                }
                WriteInt(signature, ((s2 & 0xffff) << 16) | (s1 & 0xffff));

                var digest = new Blake2bDigest(StrongSumLength * 8);
                digest.BlockUpdate(block, 0, length);
                digest.DoFinal(strongSum, 0);
                signature.Write(strongSum, 0, StrongSumLength);
            }

            // Rewound so that the caller reads the signature from its start.
            signature.Position = 0;
            return signature;
        }

        /// <summary>
        /// The basis must be seekable, since copy commands jump to any offset.
        /// </summary>
        public static Stream ApplyDelta(Stream basis, Stream delta)
        {
            if (ReadInt(delta, 4) != DeltaMagic)
                throw new InvalidDataException("Not a librsync delta");

            var output = new MemoryStream();
            while (true)
            {
                var op = delta.ReadByte();
                if (op < 0)
                    throw new EndOfStreamException("Delta ends without the end command");
                if (op == 0)
                    break;

                // Command 0 ends the delta. Commands 1 to 0x40 carry that many literal bytes, and
                // 0x41 to 0x44 carry a literal whose length follows in 1, 2, 4 or 8 bytes.
                if (op <= 0x40)
                    Copy(delta, output, op);
                else if (op <= 0x44)
                    Copy(delta, output, (long) ReadInt(delta, 1 << (op - 0x41)));
                else if (op <= 0x54)
                {
                    // k sets the field widths: the offset takes 1 << (k / 4) bytes and the length
                    // 1 << (k % 4). For 0x4A, k is 5, so both fields are 2 bytes.
                    var k = op - 0x45;
                    basis.Seek((long) ReadInt(delta, 1 << (k / 4)), SeekOrigin.Begin);
                    Copy(basis, output, (long) ReadInt(delta, 1 << (k % 4)));
                }
                else
                    throw new InvalidDataException("Reserved delta command 0x" + op.ToString("x2"));
            }

            output.Position = 0;
            return output;
        }

        /// <summary>
        /// Loops because Read may return less than asked, so only the input's last block comes back
        /// short.
        /// </summary>
        private static int ReadBlock(Stream input, byte[] block)
        {
            int length = 0, read;
            while (length < block.Length && (read = input.Read(block, length, block.Length - length)) > 0)
                length += read;
            return length;
        }

        /// <summary>
        /// Reads big-endian. A stream that ends early throws, so a cut delta never yields a partial
        /// number.
        /// </summary>
        private static ulong ReadInt(Stream stream, int bytes)
        {
            ulong value = 0;
            for (var i = 0; i < bytes; i++)
            {
                var b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException("Delta is cut short");
                value = (value << 8) | (uint) b;
            }
            return value;
        }

        private static void WriteInt(Stream stream, uint value)
        {
            for (var shift = 24; shift >= 0; shift -= 8)
                stream.WriteByte((byte) (value >> shift));
        }

        /// <summary>
        /// A source that runs dry before count bytes throws instead of leaving the output short.
        /// </summary>
        private static void Copy(Stream from, Stream to, long count)
        {
            var buffer = new byte[81920];
            while (count > 0)
            {
                var read = from.Read(buffer, 0, (int) Math.Min(buffer.Length, count));
                if (read <= 0)
                    throw new EndOfStreamException("Delta reads past its source");
                to.Write(buffer, 0, read);
                count -= read;
            }
        }
    }
}

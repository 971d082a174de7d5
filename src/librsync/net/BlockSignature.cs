/*
 * Holds one block's weak checksum, strong checksum bytes and start offset.
 */
namespace librsync.net
{
    class BlockSignature
    {
        public int WeakSum;
        public byte[] StrongSum;
        public ulong StartPos;
    }
}

/*
 * Reads a public key token blob whose compressed length prefix comes first, with the key bytes
 * following it. Each property re-reads that prefix on every access. The whole blob, prefix
 * included, can be copied into a manipulation buffer's heap.
 */
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    public struct CilPublicKeyToken
    {
        private readonly CilAddress _blobAddress;

        public CilPublicKeyToken(CilAddress blobAddress)
        {
            _blobAddress = blobAddress;
        }

        public bool IsNull => _blobAddress.ReadCompressedUInt32() == 0;
        public uint KeyTokenSize => _blobAddress.ReadCompressedUInt32();
        /// <summary>
        /// This is the length plus the size of its prefix. For example, a length of 8, which fits
        /// in a one-byte prefix, gives 9.
        /// </summary>
        public uint FullSize => _blobAddress.ReadCompressedUInt32() + _blobAddress.ReadCompressedUInt32Size();

        public uint WriteToBlobHeap(CilManipulationBuffer buffer)
        {
            // The heap position is taken before the copy, so the returned value is where the
            // copied blob starts.
            var heapPositionOfKey = buffer.HeapPosition;

            var keySizeWithLengthPreamble = _blobAddress.ReadCompressedUInt32() + _blobAddress.ReadCompressedUInt32Size();
            buffer.Copy(_blobAddress.RawData, _blobAddress.Offset, keySizeWithLengthPreamble);

            return heapPositionOfKey;
        }

        public override string ToString()
        {
            var size = _blobAddress.ReadCompressedUInt32();
            // A zero-length blob prints as the text "null" rather than as an empty hex string.
            if (size == 0)
                return "null";
            return (_blobAddress + _blobAddress.ReadCompressedUInt32Size()).ReadHexString(size);
        }
    }
}

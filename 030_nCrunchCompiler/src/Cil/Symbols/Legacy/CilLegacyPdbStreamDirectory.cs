/*
 * Rebuilds each stream of a paged file into its own contiguous buffer. The directory is assembled
 * first, from pages whose numbers are read starting at rawPdbBase. It holds a stream count, then
 * one length per stream, then every stream's page-number list back to back.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacyPdbStreamDirectory
    {
        private readonly CilLegacyPdbHeader _header;
        public readonly CilAddress[] Streams;

        public CilLegacyPdbStreamDirectory(CilAddress rawPdbBase, CilLegacyPdbHeader header)
        {
            _header = header;

            var data = readStream(rawPdbBase, rawPdbBase, _header.DirectoryLengthInBytes, getPageCount(_header.DirectoryLengthInBytes));
            var address = new CilAddress(data, 0);

            var count = address.ReadUInt32AndAdvance();
            Streams = new CilAddress[count];

            // address has already moved past the count, so skipping count lengths lands on the
            // first stream's page list; each stream then advances pageAddress by its own page
            // count.
            var pageAddress = address + count*4;
            for (var i = 0; i < count; i++)
            {
                var streamLength = address.ReadUInt32AndAdvance();
                var pageCount = getPageCount(streamLength);
                var streamData = readStream(rawPdbBase, pageAddress, streamLength, pageCount);
                Streams[i] = new CilAddress(streamData, 0);

                pageAddress.Advance(pageCount * 4);
            }
        }

        private uint getPageCount(uint totalStreamLengthInBytes)
        {
            // Rounds up, so with a page size of 1024, 2500 bytes need 3 pages and 0 bytes need
            // none.
            return (totalStreamLengthInBytes + _header.PageSize - 1) / _header.PageSize;
        }

        private byte[] readStream(CilAddress rawPdbBase, CilAddress streamPagesArrayAddress, uint totalStreamLengthInBytes, uint pageCount)
        {
            var data = new byte[pageCount * _header.PageSize];
            var destinationOffset = 0;

            var remainingLengthInBytes = totalStreamLengthInBytes;
            for (var i = 0; i < pageCount; i++)
            {
                var pageIndex = streamPagesArrayAddress.ReadUInt32AndAdvance();
                // The last page copies only the bytes still owed, which leaves the rest of the
                // page-sized buffer zero.
                var sizeToRead = remainingLengthInBytes > _header.PageSize ? _header.PageSize : remainingLengthInBytes;
                System.Array.Copy(rawPdbBase.RawData, pageIndex * _header.PageSize, data, destinationOffset, sizeToRead);
                remainingLengthInBytes -= sizeToRead;
                destinationOffset += (int)sizeToRead;
            }

            return data;
        }
    }
}

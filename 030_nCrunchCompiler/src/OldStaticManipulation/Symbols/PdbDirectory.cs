/*
 * Writes a PDB stream directory: the stream count, each stream's size, then every stream's page
 * numbers, in ascending stream index, followed on a fresh page by the numbers of the pages the
 * directory itself occupies, padded with zeros. Streams must be registered before Write, and Size
 * and RootPage hold meaningful values only after it.
 */
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
    public partial class PdbDirectory
    {
        private int size;
        private int rootPage;
        private readonly IDictionary<int, DataStream> streams = new Dictionary<int, DataStream>();

        public void RegisterStream(int streamIndex, int dataCount, IList<int> pageNumbers)
        {
            streams[streamIndex] = new DataStream(dataCount, pageNumbers);
        }

        public void Write(BinaryPdbWriter writer)
        {
            // Starts with 4 bytes for the count plus 4 per size; the loop below adds 4 per page
            // number, so streams with 3 and 1 pages give 12, then 28.
            size = 4 + streams.Count*4;
            var directoryStartPosition = PdbPageMath.BytesToPages(writer.Position);

            writer.Write(streams.Count);

            // Both loops sort by key in the same way so that the size list and the page lists stay
            // in step.
            foreach (var stream in streams.OrderBy(i => i.Key))
                writer.Write(stream.Value.Size());

            foreach (var stream in streams.OrderBy(i => i.Key))
            {
                size += stream.Value.PageNumbers().Count*4;

                for (int i = 0; i < stream.Value.PageNumbers().Count; i++)
                    writer.Write(stream.Value.PageNumbers()[i]);
            }

            WriteReferences(writer, directoryStartPosition);
        }

        /// <summary>
        /// Assumes the directory occupies consecutive pages from directoryStartPosition and writes
        /// those page numbers one int each.
        /// </summary>
        private void WriteReferences(BinaryPdbWriter writer, int directoryStartPosition)
        {
            writer.AlignPositionWithNextPage();
            rootPage = PdbPageMath.BytesToPages(writer.Position);

            var totalSizeInPages = PdbPageMath.BytesToPages(size);
            var localEndPosition = directoryStartPosition;
            for (int i = 0; i < totalSizeInPages; i++)
            {
                writer.Write(localEndPosition);
                localEndPosition++;
            }

            PadRemainingPageWithZeros(totalSizeInPages, writer);
        }

        private void PadRemainingPageWithZeros(int totalPageCount, BinaryPdbWriter writer)
        {
            // Position counts the bytes already written, 4 per page number; zeros are added up to
            // padTo, at least 512, so 3 page numbers (12 bytes) with padTo 512 are followed by 125
            // zero ints.
            var padTo = System.Math.Max(512, (PdbPageMath.BytesToPages(totalPageCount)*512));
            var position = totalPageCount*4;
            while (position < padTo)
            {
                writer.Write(0);
                position += 4;
            }
        }

        public int Size
        {
            get { return size; }
        }

        public int RootPage
        {
            get { return rootPage; }
        }

        private sealed partial class DataStream
        {
            private int size;
            private IList<int> pageNumbers;

            public DataStream(int size, IList<int> pageNumbers)
            {
                SetSize(size);
                SetPageNumbers(pageNumbers);
            }
        }
    }
}

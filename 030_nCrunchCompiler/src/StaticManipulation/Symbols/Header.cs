/*
 * Writes the one-page header of the symbol file in two passes. InitialiseHeader lays down the
 * signature, page size, free-page map and placeholders, then pads the header to a full page.
 * FinaliseHeader later fills in the page count, directory size and directory root page, using
 * positions saved by InitialiseHeader, so it must be called after it.
 */
namespace nCrunch.Compiler.StaticManipulation.Symbols
{
	internal class Header
	{
		private int _pagesUsedPosition;
		private int _directorySizePosition;
		private int _directoryRootPosition;

		public const int PageSize = 512;

		private PdbDataStore _dataStore;

		public Header(PdbDataStore dataStore)
		{
			_dataStore = dataStore;
		}

		public void InitialiseHeader(BinaryPdbWriter writer)
		{
			byte[] signature = new byte[]
				{
					0x4D, 0x69, 0x63, 0x72, 0x6F, 0x73, 0x6F, 0x66, 0x74, 0x20, 0x43, 0x2F, 0x43, 0x2B, 0x2B, 0x20,
					0x4D, 0x53, 0x46, 0x20, 0x37, 0x2E, 0x30, 0x30, 0x0D, 0x0A, 0x1A, 0x44, 0x53, 0x00, 0x00, 0x00
				};

			writer.Write(signature);
			writer.Write(PageSize);
			writer.Write(_dataStore.FreePageMap);
			_pagesUsedPosition = writer.WritePlaceholder(4);
			_directorySizePosition = writer.WritePlaceholder(4);
			writer.Write(0);
			_directoryRootPosition = writer.WritePlaceholder(4);
			padHeaderToFillPage(writer);
		}

		private void padHeaderToFillPage(BinaryPdbWriter writer)
		{
			// Padding assumes the header began at position 0; if the content already runs past 512
			// bytes, padSize is negative and nothing is added.
			var padSize = PageSize - writer.Position;
			for (int i = 0; i < padSize; i++)
				writer.Write((byte)0x00);
		}

		public void FinaliseHeader(BinaryPdbWriter writer, int pagesWritten, int directorySize, int directoryRootPageNumber)
		{
			writer.GotoPlaceholder(_pagesUsedPosition);
			writer.BeginUncomparableSection();
			writer.Write(pagesWritten);
			writer.EndUncomparableSection();

			writer.GotoPlaceholder(_directorySizePosition);
			writer.Write(directorySize);

			writer.GotoPlaceholder(_directoryRootPosition);
			writer.Write(directoryRootPageNumber);
		}

		/// <summary>
		/// Rounds up to whole pages: 1025 bytes gives (1025 + 511) / 512 = 3 pages, and 0 bytes
		/// gives 0.
		/// </summary>
		public static int PagesFromSize(int size)
		{
			return (size + PageSize - 1) / PageSize;
		}
	}
}

/*
 * Lays out PDB streams as numbered pages, reusing each stream's original page numbers where it
 * can.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class PdbBody
	{
		/// <summary>
		/// Stream index to the page numbers that stream occupied before. A null entry means none.
		/// </summary>
		private IDictionary<ushort, int[]> _originalPagesByStreamIndex;
		private IDictionary<int, byte[]> _noisePagesByPageNumber;
		/// <summary>
		/// Highest page number reserved so far. Overflow pages are numbered after it.
		/// </summary>
		private int _nextPageNumber;
		private IDictionary<ushort, StreamData> _dataByStreamIndex = new Dictionary<ushort, StreamData>();

		public PdbBody (IDictionary<ushort, int[]> originalPagesByStreamIndex, IDictionary<int, byte[]> noisePagesByPageNumber)
		{
			_noisePagesByPageNumber = noisePagesByPageNumber;
			_originalPagesByStreamIndex = originalPagesByStreamIndex;
		}

		public void AddStream (ushort streamIndex, byte[] streamData, int lengthOfData)
		{
			// Dictionary.Add throws if the same stream index is added twice.
			_dataByStreamIndex.Add (streamIndex, new StreamData (streamData, lengthOfData));
		}

		/// <summary>
		/// Noise pages keep their own numbers. Each stream's split pages take its original numbers
		/// in order, and extra pages go to the shared overflow list. Each stream's new page list is
		/// registered with the directory. The result is the numbered pages in key order, then the
		/// overflow pages.
		/// </summary>
		public IList<byte[]> CreatePdbStructure (PdbDirectory directory)
		{
			// Reset so a repeated call recomputes the reserved range from scratch.
			_nextPageNumber = 0;

			Dictionary<int, byte[]> dataByOriginalPageNumber = new Dictionary<int, byte[]> ();
			List<byte[]> noisePages = new List<byte[]> ();

			ReserveNoisePages (dataByOriginalPageNumber);
			ReserveOriginalPages ();

			foreach (var stream in _dataByStreamIndex) {
				var streamSplitter = new SplitStream ();
				streamSplitter.AddData (stream.Value.Data, stream.Value.Length);

				// A stream with no recorded pages gets an empty array, so all of its pages
				// overflow.
				int[] originalPageNumbers = _originalPagesByStreamIndex.TryGet (stream.Key) ?? new int[0];
				var newPageNumbers = new List<int> (streamSplitter.Data.Length);

				for (int i = 0; i < streamSplitter.Data.Length; i++) {
					if (i < originalPageNumbers.Length) {
						int originalPageNumber = originalPageNumbers [i];

						// A page already taken by a noise page or an earlier stream cannot be
						// reused.
						if (dataByOriginalPageNumber.ContainsKey (originalPageNumber))
							throw new ApplicationException ("Page " + originalPageNumber + " has already been used");

						dataByOriginalPageNumber [originalPageNumber] = streamSplitter.Data [i];
						newPageNumbers.Add (originalPageNumber);
					} else {
						noisePages.Add (streamSplitter.Data [i]);
						// Overflow numbering continues across streams. If page 10 is the highest
						// reserved, the first overflow page is 11 and the next is 12.
						newPageNumbers.Add ((noisePages.Count) + _nextPageNumber);
					}
				}

				directory.RegisterStream (stream.Key, streamSplitter.TotalDataLength, newPageNumbers);
			}

			// Fills unused numbers 1 through the highest reserved with empty pages, so the ordered
			// list has no gaps before the overflow pages.
			for (int i = 1; i <= _nextPageNumber; i++) {
				if (!dataByOriginalPageNumber.ContainsKey (i))
					dataByOriginalPageNumber [i] = new byte[0];
			}

			return dataByOriginalPageNumber.OrderBy (x => x.Key).Select (x => x.Value).Concat (noisePages).ToList ();
		}

		private void ReserveOriginalPages ()
		{
			foreach (KeyValuePair<ushort, int[]> keyValuePair in _originalPagesByStreamIndex) {
				if (keyValuePair.Value == null)
					continue;

				int[] pageNumbers = keyValuePair.Value;
				for (int i = 0; i < pageNumbers.Length; i++) {
					var pageNumber = pageNumbers [i];
					_nextPageNumber = Math.Max (pageNumber, _nextPageNumber);
				}
			}
		}

		private void ReserveNoisePages (Dictionary<int, byte[]> dataByOriginalPageNumber)
		{
			foreach (KeyValuePair<int, byte[]> keyValuePair in _noisePagesByPageNumber) {
				_nextPageNumber = Math.Max (keyValuePair.Key, _nextPageNumber);
				dataByOriginalPageNumber [keyValuePair.Key] = keyValuePair.Value;
			}
		}

		private class StreamData
		{
			private byte[] _data;
			private int _length;

			public StreamData (byte[] data, int length)
			{
				Data = data;
				Length = length;
			}

			public byte[] Data
			{
				get { return _data; }
				set { _data = value; }
			}

			public int Length
			{
				get { return _length; }
				set { _length = value; }
			}
		}
	}
}

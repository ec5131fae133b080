/*
 * Decodes packed coverage entries into CoveredLine records by moving forward through a component's
 * source line ranges. The constructor places an enumerator on the first range. Each DecodeLine
 * call skips ranges until one ends beyond the entry's position. It then looks up that range's code
 * member and compiled file version. Entries must arrive in ascending position order, because
 * passed ranges are never revisited.
 */
#region Using directives

using System;
using System.Collections.Generic;
using nCrunch.Common.Containers;
using nCrunch.Compiler;
using nCrunch.TestExecution;
using SourceLineRange = nCrunch.Compiler.ComponentSourceLineMap.SourceLineRange;

#endregion

namespace nCrunch.Client.Model.CodeCoverage
{
	public class SourceLineDecodingIterator
	{
		private readonly IDictionary<MemberId, ModelCodeMember> codeMembersById;
		private readonly IDictionary<MemberId, int> compiledFileVersionsById;
		private IEnumerator<SourceLineRange> sourceLineRangeEnumerator;
		private SourceLineRange currentSourceLineRange;
		private int sizeOfCurrentRange;

		public SourceLineDecodingIterator(ComponentSourceLineMap sourceLineMap, IDictionary<MemberId, ModelCodeMember> codeMembersById, IDictionary<MemberId, int> compiledFileVersionsById)
		{
			this.compiledFileVersionsById = compiledFileVersionsById;
			this.codeMembersById = codeMembersById;
			sourceLineRangeEnumerator = sourceLineMap.GetSourceLineRanges().GetEnumerator();
			if (sourceLineRangeEnumerator.MoveNext())
				currentSourceLineRange = sourceLineRangeEnumerator.Current;
		}

		public CoveredLine DecodeLine(long encodedLine)
		{
			// The upper 32 bits hold the position across the component's combined ranges, and the
			// lower 32 bits pass through unchanged as extra info.
			var position = (int) (encodedLine >> 32);
			var extraInfo = (uint) encodedLine;

			// FileEnd is exclusive: for a range from 100 to 150, position 150 advances to the next
			// range.
			while (position >= currentSourceLineRange.FileEnd)
			{
				sourceLineRangeEnumerator.MoveNext();
				currentSourceLineRange = sourceLineRangeEnumerator.Current;
			}

			// Updated on every decode, so SizeOfCurrentRange gives the length of the range the
			// latest entry fell in.
			SetSizeOfCurrentRange(currentSourceLineRange.FileEnd - currentSourceLineRange.FileStart);

			var codeMember = codeMembersById.TryGet(currentSourceLineRange.CodeFileIdentifier);

			if (codeMember == null)
				throw new Exception("Unable to locate code member source information: " + currentSourceLineRange.CodeFileIdentifier);

			var compiledVersion = compiledFileVersionsById[currentSourceLineRange.CodeFileIdentifier];

			// Position 120 in a range starting at 100 becomes line offset 20 within that code
			// member.
			return new CoveredLine(codeMember, compiledVersion, position - currentSourceLineRange.FileStart, extraInfo);
		}

		public int SizeOfCurrentRange => sizeOfCurrentRange;

		private void SetSizeOfCurrentRange(int newSizeOfCurrentRange)
		{
			sizeOfCurrentRange = newSizeOfCurrentRange;
		}
	}
}

/*
 * Turns encoded coverage values into CoveredLine objects. It walks the ranges of a
 * ComponentSourceLineMap forward to find the code member that owns each file index. The enumerator
 * never moves back, so calls must come in non-decreasing file-index order. SizeOfCurrentRange
 * gives the width of the range matched by the latest call.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
	public class SourceLineDecodingIterator
	{
		#region Constructors

		public SourceLineDecodingIterator(ComponentSourceLineMap sourceLineMap, IDictionary<MemberId, UICodeMember> codeMembersById, IDictionary<MemberId, int> compiledFileVersionsById)
		{
			this.compiledFileVersionsById = compiledFileVersionsById;
			_codeMembersById = codeMembersById;

			_sourceLinesEnumerator = sourceLineMap.GetSourceLineRanges().GetEnumerator();
			// If the map has no ranges, _rangeStart keeps its default value.
			if (_sourceLinesEnumerator.MoveNext())
				_rangeStart = _sourceLinesEnumerator.Current;
		}

		#endregion

		#region Properties

		public int SizeOfCurrentRange { get; private set; }

		#endregion

		#region Implementation

		public CoveredLine DecodeLine(long encodedLine)
		{
			var fileIndex = (int) (encodedLine >> 32);
			var lineIndex = (uint) encodedLine;

			// FileEnd is exclusive, so a file index equal to it moves on to the next range.
			while (fileIndex >= _rangeStart.FileEnd)
			{
				_sourceLinesEnumerator.MoveNext();
				_rangeStart = _sourceLinesEnumerator.Current;
			}

			SetCurrentRange(_rangeStart.FileEnd - _rangeStart.FileStart);
			var codeMember = _codeMembersById.TryGet(_rangeStart.CodeFileIdentifier);

			if (codeMember == null)
				throw new Exception("Could not find member with identifier: " + _rangeStart.CodeFileIdentifier);

			// The dictionary indexer throws if the identifier has no compiled version.
			var compiledFileVersionsById = this.compiledFileVersionsById[_rangeStart.CodeFileIdentifier];

			// The file index is made relative to the range, so index 5 in a range starting at 3
			// becomes 2.
			return new CoveredLine(codeMember, compiledFileVersionsById, fileIndex - _rangeStart.FileStart, lineIndex);
		}

		private void SetCurrentRange(int sizeOfCurrentRange)
		{
			SizeOfCurrentRange = sizeOfCurrentRange;
		}

		#endregion

		#region Data

		private IEnumerator<ComponentSourceLineMap.SourceLineRange> _sourceLinesEnumerator;
		private ComponentSourceLineMap.SourceLineRange _rangeStart;
		private readonly IDictionary<MemberId, UICodeMember> _codeMembersById;
		private readonly IDictionary<MemberId, int> compiledFileVersionsById;

		#endregion
	}
}

/*
 * Coverage point marking a line that an exception's stack passed through, with its stack entry. It
 * can hand itself out and copy its stack entry into another point, and equality includes the stack
 * entry as well as the test, member and line.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Exception
{
	public class ExceptionCoveragePoint : CoveragePoint
	{
		public ExceptionStackEntry StackEntry;

		public ExceptionCoveragePoint(ModelTest test, ModelCodeMember codeMember, int lineIndex, ExceptionStackEntry stackEntry) : base(test, codeMember, lineIndex)
		{
			StackEntry = stackEntry;
		}

		public ExceptionCoveragePoint GetCoveragePoint()
		{
			return this;
		}

		/// <summary>
		/// Copies this point's stack entry into the given point. It returns true only when the
		/// entries differed, so a caller can tell whether anything changed.
		/// </summary>
		public bool TryUpdateCoveragePoint(ExceptionCoveragePoint point)
		{
			if (point.StackEntry.Equals(StackEntry))
				return false;

			point.StackEntry = StackEntry;

			return true;
		}

		public override bool Equals(object obj)
		{
			var typedObject = obj as ExceptionCoveragePoint;

			if (typedObject == null)
				return false;

			// Unlike entry points, two points at the same position with different stack entries
			// are not equal.
			return (typedObject.Test == Test) && (typedObject.CodeMember == CodeMember) && (typedObject.LineIndex == LineIndex) && typedObject.StackEntry.Equals(StackEntry);
		}
	}
}

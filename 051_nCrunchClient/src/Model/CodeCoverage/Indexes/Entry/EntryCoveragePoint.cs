/*
 * Coverage point that records where a test entered code, with no payload. Two points are equal
 * when test, member and line index match.
 */
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Entry
{
	public class EntryCoveragePoint : CoveragePoint
	{
		public EntryCoveragePoint(ModelTest test, ModelCodeMember codeMember, int lineIndex) : base(test, codeMember, lineIndex)
		{

		}

		public override bool Equals(object obj)
		{
			var typedObject = obj as EntryCoveragePoint;

			if (typedObject == null)
				return false;

			// Test and member are compared by reference, so equal-looking copies of a test do not
			// match.
			return (typedObject.Test == Test) && (typedObject.CodeMember == CodeMember) && (typedObject.LineIndex == LineIndex);
		}
	}
}

/*
 * Builds a per-line coverage array for one code file from a component-wide source line map. Each
 * line the map flags gets its class/method id and an empty covering-test list.
 */
using nCrunch.Common.MSILReader;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage
{
	public class CodeCoverageProvider : ICodeCoverageProvider
	{
		private ComponentSourceLineMap sourceMap;

		public CodeCoverageProvider(ComponentSourceLineMap sourceMap)
		{
			this.sourceMap = sourceMap;
		}

		public TestCoverageLine[] GetCodeCoverageResultsForCodeFile(nCrunch.TestExecution.MemberId codeFileIdentifier)
		{
			ComponentSourceLineMap.SourceLineRange sourceLineRangeForCodeFile = sourceMap.GetSourceLineRangeForCodeFile(codeFileIdentifier);
			// A file unknown to the map yields an empty array rather than null.
			if ((object)sourceLineRangeForCodeFile == null)
			{
				return new TestCoverageLine[0];
			}
			// Covers the half-open range [FileStart, FileEnd): FileStart 10 and FileEnd 15 give
			// five slots for map indices 10 to 14. Unflagged lines stay null.
			TestCoverageLine[] array = new TestCoverageLine[sourceLineRangeForCodeFile.FileEnd - sourceLineRangeForCodeFile.FileStart];
			for (int num = sourceLineRangeForCodeFile.FileStart; num < sourceLineRangeForCodeFile.FileEnd; num++)
			{
				if (sourceMap.SourceLines[num])
				{
					array[num - sourceLineRangeForCodeFile.FileStart] = new TestCoverageLine(sourceMap.ClassMethodIds[num], new CoveringTest[0], null, null);
				}
			}
			return array;
		}
	}
}

/*
 * Returns the covered lines recorded for one code file, keyed by MemberId.
 */
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage
{
    public interface ICodeCoverageProvider
    {
        TestCoverageLine[] GetCodeCoverageResultsForCodeFile(MemberId codeFileIdentifier);
    }
}

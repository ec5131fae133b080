using System.Collections.Generic;
using System.Text;

namespace nCrunch.Compiler.BuildDataExtraction
{
    /// <summary>
    /// One value asked of a build: the element writes MSBuild script that prints the value into the
    /// build's messages, and then reads it back out of them.
    /// </summary>
    public interface IBuildQueryElement
    {
        void WriteToBuildQuery(StringBuilder buildScript);

        void ParseResultsFromBuildOutput(IList<string> buildOutput);
    }
}

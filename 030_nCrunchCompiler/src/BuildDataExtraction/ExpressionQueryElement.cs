using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Compiler.BuildDataExtraction
{
    /// <summary>
    /// Asks for the value of an MSBuild expression such as "$(OutDir)$(TargetName)"; the result
    /// is null when the build printed no value.
    /// </summary>
    public class ExpressionQueryElement : IBuildQueryElement
    {
        private readonly Action<string> _resultHandler;
        private readonly string _expression;

        public ExpressionQueryElement(Action<string> resultHandler, string expression)
        {
            _resultHandler = resultHandler;
            _expression = expression;
        }

        public void WriteToBuildQuery(StringBuilder buildScript)
        {
            buildScript.AppendLine(BuildQueryMessage.BuildMessageTask(_expression, _expression));
        }

        public void ParseResultsFromBuildOutput(IList<string> buildOutput)
        {
            _resultHandler(BuildQueryMessage.FindValues(buildOutput, _expression).FirstOrDefault());
        }
    }
}

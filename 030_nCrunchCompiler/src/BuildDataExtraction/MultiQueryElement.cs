using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Compiler.BuildDataExtraction
{
    /// <summary>
    /// Asks for a list: the items of an item type such as "ReferencePath", or, for a name starting
    /// with '$', the semicolon-separated values of a property. Item paths are given in full.
    /// </summary>
    public class MultiQueryElement : IBuildQueryElement
    {
        private readonly Action<string[]> _resultHandler;
        private readonly string _name;

        public MultiQueryElement(Action<string[]> resultHandler, string name)
        {
            _resultHandler = resultHandler;
            _name = name;
        }

        public void WriteToBuildQuery(StringBuilder buildScript)
        {
            var valueText = _name.StartsWith("$") ? "$(" + _name.Substring(1) + ")" : "@(" + _name + "->'%(FullPath)')";
            buildScript.AppendLine(BuildQueryMessage.BuildMessageTask(_name, valueText));
        }

        public void ParseResultsFromBuildOutput(IList<string> buildOutput)
        {
            var values = BuildQueryMessage.FindValues(buildOutput, _name)
                .SelectMany(v => v.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries))
                .Select(v => v.Trim())
                .Where(v => v.Length > 0)
                .ToArray();

            _resultHandler(values);
        }
    }
}

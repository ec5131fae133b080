/*
 * Query elements each append their text to one build target script, and that target is registered
 * as the default build target. After the build, each element parses its own results from the build
 * messages. WriteQueryToBuildXml therefore has to run before ExtractQueryResultsFromBuildMessages.
 */
using System.Collections.Generic;
using System.Text;
using nCrunch.Common.Containers;

namespace nCrunch.Compiler.BuildDataExtraction
{
    internal class BuildQuery
    {
        public const string BuildQueryTargetName = "NCrunchOutputDataQuery";

        private readonly IList<IBuildQueryElement> _queryElements;

        public BuildQuery(params IBuildQueryElement[] queryElements)
        {
            _queryElements = queryElements;
        }

        public void WriteQueryToBuildXml(BuildXml buildXml, string dependsOnTargets)
        {
            var query = new StringBuilder();
            _queryElements.Do(q => q.WriteToBuildQuery(query));

            buildXml.AddTargetScript(BuildQueryTargetName, dependsOnTargets, query.ToString());
            buildXml.AddDefaultBuildTarget(BuildQueryTargetName);
        }

        public void ExtractQueryResultsFromBuildMessages(IList<string> buildMessages)
        {
            _queryElements.Do(e => e.ParseResultsFromBuildOutput(buildMessages));
        }
    }
}

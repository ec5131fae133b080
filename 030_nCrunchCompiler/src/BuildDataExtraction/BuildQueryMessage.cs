using System.Collections.Generic;
using System.Security;

namespace nCrunch.Compiler.BuildDataExtraction
{
    /// <summary>
    /// The message format the query elements print their values in: a marker naming the query,
    /// then '=' and the value. The query name is escaped so MSBuild prints it literally.
    /// </summary>
    internal static class BuildQueryMessage
    {
        /// <summary>
        /// The build integration's loggers keep only the messages that start with '#'.
        /// </summary>
        private const string MarkerPrefix = "#nCrunchQuery[";

        /// <summary>
        /// A Message task printing the evaluated value text under the query name.
        /// </summary>
        public static string BuildMessageTask(string queryName, string valueText)
        {
            var marker = MarkerPrefix + escapeForMSBuild(queryName) + "]=";
            return "<Message Importance=\"High\" Text=\"" + SecurityElement.Escape(marker) + valueText + "\" />";
        }

        /// <summary>
        /// The values printed for the query name, one per matching message line.
        /// </summary>
        public static IEnumerable<string> FindValues(IList<string> buildOutput, string queryName)
        {
            var marker = MarkerPrefix + queryName + "]=";
            foreach (var line in buildOutput)
            {
                var markerIndex = line.IndexOf(marker, System.StringComparison.Ordinal);
                if (markerIndex >= 0)
                    yield return line.Substring(markerIndex + marker.Length).Trim();
            }
        }

        private static string escapeForMSBuild(string text)
        {
            return text.Replace("%", "%25").Replace("$", "%24").Replace("@", "%40").Replace("(", "%28").Replace(")", "%29").Replace(";", "%3B").Replace("'", "%27");
        }
    }
}

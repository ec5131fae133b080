/*
 * An exception whose stack trace and string form are collapsed, so frames repeated by deep
 * recursion appear only once. CollapseStackTrace keeps the first copy of each line and replaces
 * each run of already-seen lines with a single "   ... " line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nCrunch.TestRuntime.DotNetCore
{
    public class StackOverflowDetectedException : Exception
    {
        public StackOverflowDetectedException(string message) 
            : base(message)
        {
        }

        public override string StackTrace => CollapseStackTrace(base.StackTrace);

        public override string ToString()
        {
            return CollapseStackTrace(base.ToString());
        }

        public static string CollapseStackTrace(string exceptionString)
        {
            var lines = new Dictionary<string, bool>();
            var outputString = new StringBuilder();
            // Lines are split on '\n' after CRLF becomes LF, and the output is rebuilt with
            // AppendLine.
            exceptionString = exceptionString.Replace("\r\n", "\n");
            var lastWasDuplicate = false;

            var eachLine = exceptionString.Split('\n');
            for (var index = 0; index < eachLine.Length; index++)
            {
                var trace = eachLine[index];
                // A trailing newline leaves an empty last segment, which is dropped.
                if (trace == string.Empty && index == eachLine.Length - 1)
                    break;

                if (trace == "   at nCrunch.TestRuntime.TestCoverageEventListener.EnsureStackSpaceExists()")
                    continue;

                // Any line seen earlier counts, not only the previous one: frames f, g, f, g, h
                // give f, g, ..., h.
                if (lines.ContainsKey(trace))
                {
                    if (!lastWasDuplicate)
                    {
                        outputString.AppendLine("   ... ");
                    }
                    lastWasDuplicate = true;
                    continue;
                }

                lines.Add(trace, true);
                outputString.AppendLine(trace);
                lastWasDuplicate = false;
            }

            return outputString.ToString();
        }
    }
}

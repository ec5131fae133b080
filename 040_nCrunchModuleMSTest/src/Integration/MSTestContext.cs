/*
 * Exposes the members of an MSTest test context as plain settable properties and sends messages
 * written through it to the console. MSTestFramework names this type as the built-in type in the
 * dynamic proxy it requests for the test context.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestContext
    {
        /// <summary>
        /// Created once per instance; Properties returns this same dictionary, so callers add and
        /// read entries directly.
        /// </summary>
        private IDictionary<string, object> _properties = new Dictionary<string, object>();

        public IDictionary<string, object> Properties => _properties;

        public string TestRunDirectory { get; set; }

        public string DeploymentDirectory { get; set; }

        public string ResultsDirectory { get; set; }

        public string TestRunResultsDirectory { get; set; }

        public string TestResultsDirectory { get; set; }

        public string TestDir { get; set; }

        public string TestDeploymentDir { get; set; }

        public string TestLogsDir { get; set; }

        public string FullyQualifiedTestClassName { get; set; }

        public string TestName { get; set; }

        public object CurrentTestOutcome { get; set; }

        public object RequestedPage { get; set; }

        public object CancellationTokenSource { get; set; }

        /// <summary>
        /// The format goes through string.Format, so literal braces in it must be doubled.
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(string.Format(format, args));
        }

        public void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public void AddResultFile(string fileName)
        {
        }

        public void BeginTimer(string timerName)
        {
        }

        public void EndTimer(string timerName)
        {
        }
    }
}

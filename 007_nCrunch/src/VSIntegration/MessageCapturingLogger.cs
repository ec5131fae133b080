/*
 * Captures a build's raw error texts in ErrorOutput on top of the base logging, using no project
 * path, so captured messages carry no file path.
 */
using System.Collections.Generic;
using Microsoft.Build.Framework;
using nCrunch.Compiler;

namespace nCrunch.VSIntegration
{
    public class MessageCapturingLogger : MemoryBuildLogger
    {
        private readonly IList<string> _errorOutput = new List<string>();

        public MessageCapturingLogger() : base(null, new List<ProjectBuildMessage>(), new List<ProjectBuildMessage>())
        {
        }

        protected override void eventSource_ErrorRaised(object sender, BuildErrorEventArgs e)
        {
            // The base handler runs first, so each error is logged and added to the internal error
            // list before its raw text is stored.
            base.eventSource_ErrorRaised(sender, e);
            _errorOutput.Add(e.Message);
        }

        public IList<string> ErrorOutput => _errorOutput;
    }
}

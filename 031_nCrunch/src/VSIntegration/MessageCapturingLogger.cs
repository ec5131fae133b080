using System.Collections.Generic;
using nCrunch.Compiler;
using Microsoft.Build.Framework;

namespace nCrunch.VSIntegration
{
    /// <summary>
    /// Collects error message text in its own list alongside the base logger's handling, without a
    /// project path, so resolved file paths on recorded messages are null.
    /// </summary>
    public class MessageCapturingLogger : MemoryBuildLogger
    {
        private readonly IList<string> _errorOutput = new List<string>();

        public MessageCapturingLogger()
            : base(null, new List<ProjectBuildMessage>(), new List<ProjectBuildMessage>())
        {
        }

        protected override void eventSource_ErrorRaised(object sender, Microsoft.Build.Framework.BuildErrorEventArgs e)
        {
            base.eventSource_ErrorRaised(sender, e);
            _errorOutput.Add(e.Message);
        }

        public IList<string> ErrorOutput
        {
            get { return _errorOutput; }
        }
    }
}

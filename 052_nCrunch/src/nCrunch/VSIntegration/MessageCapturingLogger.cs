/*
 * Gathers a build's error texts as plain strings alongside the base logger's records. It has no
 * project path, so every recorded message has a null FilePath.
 */
using System.Collections.Generic;
using Microsoft.Build.Framework;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using DiskPath = nCrunch.Common.IO.DiskPath;

namespace nCrunch.VSIntegration
{
    public class MessageCapturingLogger : MemoryBuildLogger
    {
        private readonly IList<string> _errorOutput = new List<string>();

        public MessageCapturingLogger()
            : base(null, new List<ProjectBuildMessage>(), new List<ProjectBuildMessage>())
        {
        }
        
        /// <summary>
        /// The base call runs first, so the error is both recorded and appended to ErrorOutput.
        /// </summary>
        protected override void eventSource_ErrorRaised(object sender, BuildErrorEventArgs e)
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

/*
 * Implements an MSBuild logger that appends errors and warnings as ProjectBuildMessage entries to
 * lists supplied by the caller, keeps build messages starting with '#', and echoes output to the
 * program's log. File paths on messages are resolved against the project's directory.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using nCrunch.Compiler;
using nCrunch.Common.Logging;
using nCrunch.Common.IO;

namespace nCrunch.VSIntegration
{
    public class MemoryBuildLogger : ILogger
    {
        private readonly FilePath _projectFilePath;
        /// <summary>
        /// Owned by the caller; the logger only appends, so the caller reads them after the build.
        /// </summary>
        private readonly IList<ProjectBuildMessage> _errors;
        private readonly IList<ProjectBuildMessage> _warnings;
        private readonly IList<string> _messages = new List<string>();

        public MemoryBuildLogger(FilePath projectFilePath, IList<ProjectBuildMessage> errors, IList<ProjectBuildMessage> warnings)
        {
            _warnings = warnings;
            _errors = errors;
            _projectFilePath = projectFilePath;
        }

        /// <summary>
        /// Must be called by MSBuild before events arrive; until then nothing is collected.
        /// </summary>
        public void Initialize(IEventSource eventSource)
        {
            eventSource.ErrorRaised += eventSource_ErrorRaised;
            eventSource.MessageRaised += eventSource_MessageRaised;
            eventSource.WarningRaised += eventSource_WarningRaised;            
        }

        private void eventSource_WarningRaised(object sender, BuildWarningEventArgs e)
        {
            Logger.LogLine(e.Message);

            // Warning text is prefixed with its code, e.g. code CS0168 gives "CS0168: " plus the
            // message; errors below keep the bare message.
            _warnings.Add(new ProjectBuildMessage()
            {
                MessageText = e.Code + ": " + e.Message,
                FilePath = getFilePath(e.File),
                LineNumber = e.LineNumber,
                ColumnNumber = e.ColumnNumber,
                ProjectFilePath = _projectFilePath,
            });
        }

        /// <summary>
        /// Returns null without a project path or event file. Slashes become backslashes, then a
        /// relative path such as "src/a.cs" resolves to "src\a.cs" under the project directory.
        /// </summary>
        private FilePath getFilePath(string eventFilePath)
        {
            if (eventFilePath == null || _projectFilePath == null)
                return null;

            eventFilePath = eventFilePath.Replace("/", "\\");

            return FilePath.FromAbsoluteOrRelativePath(eventFilePath, _projectFilePath.Directory);
        }

        protected virtual void eventSource_MessageRaised(object sender, BuildMessageEventArgs e)
        {
            // Only messages longer than one character whose first character is '#' are kept; a
            // lone "#" is skipped. They are kept even at Quiet verbosity.
            if(e.Message.Length > 1 && e.Message[0] == '#')
                _messages.Add(e.Message);

            if(this.Verbosity == LoggerVerbosity.Quiet)
                return;

            Logger.LogLine(LogVerbosity.Detailed, "Build output: " + e.Message);
        }

        protected virtual void eventSource_ErrorRaised(object sender, BuildErrorEventArgs e)
        {
            Logger.LogLine(LogVerbosity.Detailed, e.Message);

            _errors.Add(new ProjectBuildMessage
            { 
                MessageText = e.Message, 
                FilePath = getFilePath(e.File), 
                LineNumber = e.LineNumber, 
                ColumnNumber = e.ColumnNumber,
                ProjectFilePath = _projectFilePath,
            });
        }

        public void Shutdown()
        {
        }

        #region ILogger Members

        public LoggerVerbosity Verbosity { get; set; }

        public string Parameters { get; set; }

        #endregion

        public IList<string> Messages { get { return _messages; } }
    }
}

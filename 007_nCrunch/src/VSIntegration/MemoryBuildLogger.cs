/*
 * An MSBuild logger that, once Initialize subscribes it to an event source, turns error and
 * warning events into ProjectBuildMessage entries. It adds those entries to lists the caller
 * supplies, and resolves each event's file against the project's directory. Messages starting with
 * '#' are kept in memory for Messages. All other build output is only echoed to the shared Logger,
 * and only when verbosity is not Quiet. The error and message handlers are virtual so subclasses
 * can extend them.
 */
using System.Collections.Generic;
using Microsoft.Build.Framework;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;

namespace nCrunch.VSIntegration
{
    public class MemoryBuildLogger : ILogger
    {
        private readonly List<string> _messages = new List<string>();
        /// <summary>
        /// May be null, in which case getFilePath returns null for every event.
        /// </summary>
        private readonly FilePath _projectFilePath;
        private readonly IList<ProjectBuildMessage> _warnings;
        private readonly IList<ProjectBuildMessage> _errors;

        /// <summary>
        /// The error and warning lists are kept by reference, so entries show up in the caller's
        /// lists as events arrive; existing entries are never cleared.
        /// </summary>
        public MemoryBuildLogger(FilePath projectFilePath, IList<ProjectBuildMessage> errors, IList<ProjectBuildMessage> warnings)
        {
            _warnings = warnings;
            _errors = errors;
            _projectFilePath = projectFilePath;
        }

        public void Initialize(IEventSource eventSource)
        {
            eventSource.ErrorRaised += eventSource_ErrorRaised;
            eventSource.MessageRaised += eventSource_MessageRaised;
            eventSource.WarningRaised += eventSource_WarningRaised;
        }

        private void eventSource_WarningRaised(object sender, BuildWarningEventArgs e)
        {
            Logger.LogLine(e.Message);
            // Warning text is prefixed with its code, e.g. code "CS0168" and message "x" give
            // "CS0168: x"; errors keep the bare message.
            _warnings.Add(new ProjectBuildMessage
            {
                MessageText = e.Code + ": " + e.Message,
                FilePath = getFilePath(e.File),
                LineNumber = e.LineNumber,
                ColumnNumber = e.ColumnNumber,
                ProjectFilePath = _projectFilePath
            });
        }

        private FilePath getFilePath(string eventFilePath)
        {
            if (eventFilePath == null || _projectFilePath == null)
                return null;

            // Forward slashes become backslashes before resolving, e.g. "src/a.cs" becomes
            // "src\a.cs", taken relative to the project directory unless absolute.
            eventFilePath = eventFilePath.Replace("/", "\\");

            return FilePath.FromAbsoluteOrRelativePath(eventFilePath, _projectFilePath.Directory);
        }

        protected virtual void eventSource_MessageRaised(object sender, BuildMessageEventArgs e)
        {
            // The '#' capture runs before the Quiet check, so these lines are kept at any
            // verbosity; a lone "#" is not kept because the length must exceed one.
            if(e.Message.Length > 1 && e.Message[0] == '#')
                _messages.Add(e.Message);

            if (Verbosity == LoggerVerbosity.Quiet)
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
                ProjectFilePath = _projectFilePath
            });
        }

        /// <summary>
        /// Nothing is released here, and the event handlers stay subscribed.
        /// </summary>
        public void Shutdown()
        {
        }

        /// <summary>
        /// Only Quiet is tested, and only to suppress echoing ordinary messages.
        /// </summary>
        public LoggerVerbosity Verbosity { get; set; }

        public string Parameters { get; set; }

        public IList<string> Messages => _messages;
    }
}

/*
 * Collects MSBuild errors and warnings into lists the caller owns, turning each into a
 * ProjectBuildMessage whose file is resolved against the project's directory. Initialize
 * subscribes the three handlers; after the build the caller reads its own lists and the Messages
 * list of lines starting with '#'. The handlers are virtual so a subclass can capture more while
 * keeping the base recording.
 */
using System.Collections.Generic;
using Microsoft.Build.Framework;
using nCrunch.Common.IO;
using DiskPath = nCrunch.Common.IO.DiskPath;
using ILogger = Microsoft.Build.Framework.ILogger;
using nCrunch.Common.Logging;
using nCrunch.Compiler;

namespace nCrunch.VSIntegration
{
    public class MemoryBuildLogger : ILogger
    {
        private readonly FilePath _projectFilePath;
        private readonly IList<ProjectBuildMessage> _errors;
        private readonly IList<ProjectBuildMessage> _warnings;
        private readonly IList<string> _messages = new List<string>();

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

        /// <summary>
        /// Warnings are logged at default verbosity and stored with their code prefixed, e.g.
        /// "CS0168: The variable is declared but never used", whereas errors keep the bare message.
        /// </summary>
        private void eventSource_WarningRaised(object sender, BuildWarningEventArgs e)
        {
            Logger.LogLine(e.Message);

            _warnings.Add(new ProjectBuildMessage
            {
                MessageText = e.Code + ": " + e.Message,
                FilePath = getFilePath(e.File),
                LineNumber = e.LineNumber,
                ColumnNumber = e.ColumnNumber,
                ProjectFilePath = _projectFilePath
            });
        }

        /// <summary>
        /// Returns null when the event names no file or when the logger has no project path, as
        /// with MessageCapturingLogger. Forward slashes become backslashes first, so "src/A.cs"
        /// resolves to "src\A.cs" under the project's directory, while an absolute path is kept as
        /// given.
        /// </summary>
        private FilePath getFilePath(string eventFilePath)
        {
            if (eventFilePath == null)
                return null;

            if (_projectFilePath == null)
                return null;

            eventFilePath = eventFilePath.Replace(@"/", @"\");

            return FilePath.FromAbsoluteOrRelativePath(eventFilePath, _projectFilePath.Directory);
        }

        /// <summary>
        /// Lines starting with '#' and longer than one character, such as "#x", go into Messages at
        /// any verbosity; a lone "#" is skipped. Quiet verbosity only stops the extra log line.
        /// </summary>
        protected virtual void eventSource_MessageRaised(object sender, BuildMessageEventArgs e)
        {
            if (e.Message.Length > 1 && e.Message[0] == '#')
                _messages.Add(e.Message);

            if (Verbosity == LoggerVerbosity.Quiet)
                return;

            Logger.LogLine(LogVerbosity.Details, "Build output: " + e.Message);
        }

        protected virtual void eventSource_ErrorRaised(object sender, BuildErrorEventArgs e)
        {
            Logger.LogLine(LogVerbosity.Details, e.Message);

            _errors.Add(new ProjectBuildMessage
            {
                MessageText = e.Message,
                FilePath = getFilePath(e.File),
                LineNumber = e.LineNumber,
                ColumnNumber = e.ColumnNumber,
                ProjectFilePath = _projectFilePath
            });
        }

        public void Shutdown()
        {
        }

        public LoggerVerbosity Verbosity { get; set; }
        public string Parameters { get; set; }

        public IList<string> Messages
        {
            get { return _messages; }
        }
    }
}

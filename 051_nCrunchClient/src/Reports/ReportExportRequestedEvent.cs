/*
 * Event naming a report type, which ReportExporter resolves with Type.GetType, and a target for
 * it. The constructor used decides whether the target is a file or a directory, and only that one
 * path is set.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Reports
{
    public class ReportExportRequestedEvent : SharedEvent
    {
        public ReportExportRequestedEvent(string reportQualifiedTypeName, DirectoryPath targetDirectoryPath)
        {
            ReportQualifiedTypeName = reportQualifiedTypeName;
            TargetDirectoryPath = targetDirectoryPath;
        }

        public ReportExportRequestedEvent(string reportQualifiedTypeName, FilePath targetFilePath)
        {
            ReportQualifiedTypeName = reportQualifiedTypeName;
            TargetFilePath = targetFilePath;
        }

        public string ReportQualifiedTypeName { get; private set; }

        public FilePath TargetFilePath { get; private set; }

        public DirectoryPath TargetDirectoryPath { get; private set; }

        /// <summary>
        /// Only the file constructor sets TargetFilePath, so a directory request reports false, as
        /// does a file request given a null path.
        /// </summary>
        public bool IsTargetingFile => TargetFilePath != null;

        /// <summary>
        /// The event is summarized by the report type name alone.
        /// </summary>
        protected override string GetEventSummary() => ReportQualifiedTypeName;
    }
}

/*
 * A report that writes itself to a file or directory, with a default name and an export type
 * saying which.
 */
using nCrunch.Common.IO;

namespace nCrunch.Client.Reports
{
    public interface IExportableReport
    {
        void WriteReport(DiskPath resultsOutputFileOrDir, bool includeTestProjects);
        string DefaultFileOrDirectoryName { get; }
        ReportExportType ExportType { get; }
    }
}

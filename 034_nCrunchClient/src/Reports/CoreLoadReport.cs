/*
 * Writes a plain-text core load report to the chosen file, using the report text produced by the
 * performance-tracking monitor of the registered core message dispatcher.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Threading;
using NCrunch.Core.Threading;

namespace nCrunch.Client.Reports
{
    public class CoreLoadReport : IExportableReport
    {
        public string DefaultFileOrDirectoryName
        {
            get { return "CoreLoadUsage.txt"; }
        }

        public ReportExportType ExportType
        {
            get { return ReportExportType.File; }
        }

        public void WriteReport(DiskPath resultsOutputFile, bool includeTestProjects)
        {
            var dispatcher = ServiceLocator.Get<ICoreMessageDispatcher>();
            ((FilePath) resultsOutputFile).WriteContent(((PerformanceTrackingCoreMessageMonitor) ((CoreMessageDispatcher) dispatcher).Monitor).GetReport());
        }
    }
}

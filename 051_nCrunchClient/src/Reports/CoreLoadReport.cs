/*
 * Exports a plain-text core load report by fetching the registered message dispatcher, casting it
 * and its monitor to their concrete performance-tracking types, and writing the monitor's report
 * text to the chosen file.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Threading;
using NCrunch.Core.Threading;

namespace nCrunch.Client.Reports
{
    public class CoreLoadReport : IExportableReport
    {
        public string DefaultFileOrDirectoryName => "CoreLoadUsage.txt";

        public ReportExportType ExportType => ReportExportType.File;

        public void WriteReport(DiskPath resultsOutputFile, bool includeTestProjects)
        {
            // Both casts throw InvalidCastException if the registered dispatcher or its monitor is
            // of another type.
            var dispatcher = (CoreMessageDispatcher) ServiceLocator.Get<nCrunch.Common.ICoreMessageDispatcher>();
            var monitor = (PerformanceTrackingCoreMessageMonitor) dispatcher.Monitor;
            var report = monitor.GetReport();
            ((FilePath) resultsOutputFile).WriteContent(report, null, false);                
        }
    }
}

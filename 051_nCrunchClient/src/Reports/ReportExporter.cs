/*
 * Subscribes to export requests when constructed, then handles each one by creating the named
 * report type by reflection and writing it to the requested file or directory. After a directory
 * export, it opens that directory in Windows Explorer.
 */
using System;
using System.Diagnostics;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Reports
{
    public class ReportExporter
    {
        public ReportExporter()
        {
            EventRouter.SubscribeTo<ReportExportRequestedEvent>(reportExportRequested);
        }

        private void reportExportRequested(ReportExportRequestedEvent e)
        {
            if (e.IsTargetingFile)
            {
                // The name must resolve through Type.GetType to a type that implements
                // IExportableReport and has a parameterless constructor.
                var report = (IExportableReport)Activator.CreateInstance(Type.GetType(e.ReportQualifiedTypeName));
                // Test projects are always included in exported reports.
                report.WriteReport(e.TargetFilePath, true);
            }
            else
            {
                var report = (IExportableReport)Activator.CreateInstance(Type.GetType(e.ReportQualifiedTypeName));
                report.WriteReport(e.TargetDirectoryPath, true);

                // The quotes keep a directory path that contains spaces together as a single
                // argument to explorer.exe.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + e.TargetDirectoryPath.AbsolutePath + "\"",
                    UseShellExecute = false
                };

                Process.Start(processStartInfo);
            }
        }
    }
}

/*
 * Provides the shared save flow for report-based export options in the tests window's combined
 * export group. A subclass passes an IExportableReport to saveReport. When a solution is open, the
 * user picks a directory or a file depending on the report's ExportType, starting at the solution
 * folder. On OK, a ReportExportRequestedEvent carrying the report's type name and the chosen path
 * is published. The dialogs are kept in fields and reused across calls.
 */
using System.Windows.Forms;

using nCrunch.Client.Reports;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.TestTree;

using Win32;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public abstract class ReportExportMenuOption : CombinedTestsWindowMenuOption
    {
        /// <summary>
        /// One dialog per option instance, reused on every save; the XML filter and default
        /// extension apply to every file-type report exported through this base.
        /// </summary>
        private SaveFileDialog _saveFileDialog = new SaveFileDialog
                                                     {
                                                         DefaultExt = "xml",
                                                         Filter = "XML Files|*.xml|All files|*.*"
                                                     };

        /// <summary>
        /// Also reused; its Description and SelectedPath are set again on each directory export.
        /// </summary>
        private FolderBrowserDialog _folderBrowserDialog = new FolderBrowserDialog();


        protected void saveReport(IExportableReport report)
        {
            // Only the assembly-qualified type name goes into the event, not the report instance
            // passed in.
            var typeName = report.GetType().AssemblyQualifiedName;

            var solution = ServiceLocator.Get<ISolution>();
            // With no open solution the method returns silently: no dialog appears and no event is
            // published.
            if (solution.IsOpen)
            {
                if (report.ExportType == ReportExportType.Directory)
                {
                    _folderBrowserDialog.Description = "Choose a directory to contain the report";
                    // Each directory export starts from the solution's folder, replacing whatever
                    // path the reused dialog last held.
                    _folderBrowserDialog.SelectedPath = solution.SolutionFilePath.Directory.AbsolutePath;
                    // NativeHandle wraps the main window handle so the host's main window owns the
                    // dialog; any result other than OK publishes nothing.
                    if (_folderBrowserDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle())) == DialogResult.OK)
                    {
                        var directoryPath = DirectoryPath.FromAbsolutePath(_folderBrowserDialog.SelectedPath);
                        EventRouter.Publish(new ReportExportRequestedEvent(typeName, directoryPath));    
                    }
                }
                else
                {
                    // The file dialog likewise starts in the solution folder each time, with the
                    // report's default name filled in.
                    _saveFileDialog.InitialDirectory = solution.SolutionFilePath.Directory.AbsolutePath;
                    _saveFileDialog.FileName = report.DefaultFileOrDirectoryName;
                    if (_saveFileDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle())) == DialogResult.OK)
                    {
                        // The path is passed as a FilePath here, against a DirectoryPath in the
                        // directory branch, so the event carries both the kind of target and its
                        // location.
                        var filePath = FilePath.FromAbsolutePath(_saveFileDialog.FileName);
                        EventRouter.Publish(new ReportExportRequestedEvent(typeName, filePath));
                    }
                }
            }
        }
    }
}

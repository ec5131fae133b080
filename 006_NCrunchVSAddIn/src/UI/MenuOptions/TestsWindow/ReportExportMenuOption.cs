/*
 * Base for menu options that export a report. A subclass passes the report to saveReport, which
 * asks the user for a destination and publishes a ReportExportRequestedEvent carrying the report
 * type's assembly-qualified name and the chosen path. Reports exported as loose files get a folder
 * picker, and others get a save-file dialog that defaults to XML. Both dialogs open in the
 * solution's directory and are owned by the main window handle.
 */
using System.Windows.Forms;
using nCrunch.Client.Reports;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public abstract class ReportExportMenuOption : CombinedTestsWindowMenuOption
    {
        /// <summary>
        /// Both dialogs are built once in the constructor and reused for every export; saveReport
        /// resets their starting location and file name each time.
        /// </summary>
        private readonly SaveFileDialog _saveFileDialog;
        private readonly FolderBrowserDialog _folderBrowserDialog;

        protected void saveReport(IExportableReport report)
        {
            var reportTypeName = report.GetType().AssemblyQualifiedName;
            var solution = ServiceLocator.Get<ISolution>();
            // With no open solution there is no directory to start from, so nothing is shown or
            // published.
            if (!solution.IsOpen)
                return;

            if (report.ExportType == ReportExportType.LooseFiles)
            {
                _folderBrowserDialog.Description = "Choose a directory to contain the report";
                _folderBrowserDialog.SelectedPath = solution.SolutionFilePath.Directory.AbsolutePath;
                if (_folderBrowserDialog.ShowDialog(new Win32.NativeHandle(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle())) == DialogResult.OK)
                {
                    var selectedPath = DirectoryPath.FromAbsolutePath(_folderBrowserDialog.SelectedPath);
                    EventRouter.Publish(new ReportExportRequestedEvent(reportTypeName, selectedPath));
                }

                return;
            }

            _saveFileDialog.InitialDirectory = solution.SolutionFilePath.Directory.AbsolutePath;
            _saveFileDialog.FileName = report.DefaultFileOrDirectoryName;

            // Cancelling the dialog publishes nothing.
            if (_saveFileDialog.ShowDialog(new Win32.NativeHandle(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle())) != DialogResult.OK)
                return;

            var filename = FilePath.FromAbsolutePath(_saveFileDialog.FileName);
            EventRouter.Publish(new ReportExportRequestedEvent(reportTypeName, filename));
        }

        protected ReportExportMenuOption()
        {
            _saveFileDialog = new SaveFileDialog
            {
                DefaultExt = "xml",
                Filter = "XML Files|*.xml|All files|*.*"
            };

            _folderBrowserDialog = new FolderBrowserDialog();
        }
    }
}

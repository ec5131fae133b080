/*
 * Lets a tests-window menu option export a report. Derived options call saveReport with the report
 * to write; it asks the user where to put it and then publishes a ReportExportRequestedEvent that
 * names the report by its assembly-qualified type name. The report's ExportType chooses between a
 * folder browser and a CSV save-file dialog. Each instance owns both dialogs and reuses them on
 * every call, and both open in the solution's directory. Nothing is published when no solution is
 * open or when the user cancels the dialog.
 */
using System.Windows.Forms;
using nCrunch.Client.Reports;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using NCrunch.VSAddIn.UI.Win32;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	/// <summary>
	/// Option that prompts a save file dialog to export the test results
	/// </summary>
	public abstract class ReportExportMenuOption : CombinedTestsWindowMenuOption
	{
        private readonly SaveFileDialog _singleFileSaveDialog = new SaveFileDialog { DefaultExt = ".csv", Filter = "CSV Files (.csv)|*.csv|All files (*.*)|*.*" };
        private readonly FolderBrowserDialog _multiFileSaveDialog = new FolderBrowserDialog();

        protected void saveReport(IExportableReport report)
        {
            // The event carries only this type name, not the report object itself.
            var assemblyQualifiedTypeName = report.GetType().AssemblyQualifiedName;

            var solution = ServiceLocator.Get<ISolution>();

            // Both dialogs start from the solution file's directory, so with no open solution the
            // export ends before any dialog is shown.
            if (!solution.IsOpen)
                return;

            if (report.ExportType == ReportExportType.Folder)
            {
                _multiFileSaveDialog.Description = "Select the export directory (existing files will be overwritten)";
                _multiFileSaveDialog.SelectedPath = solution.SolutionFilePath.Directory.AbsolutePath;
                
                if (_multiFileSaveDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle())) == DialogResult.OK)
                {
                    var exportDirectory = DirectoryPath.FromAbsolutePath(_multiFileSaveDialog.SelectedPath);
                    EventRouter.Publish(new ReportExportRequestedEvent(assemblyQualifiedTypeName, exportDirectory));
                }
            }
            else
            {
                _singleFileSaveDialog.InitialDirectory = solution.SolutionFilePath.Directory.AbsolutePath;
                _singleFileSaveDialog.FileName = report.DefaultFileOrDirectoryName;

                if (_singleFileSaveDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle())) == DialogResult.OK)
                {
                    var exportFile = FilePath.FromAbsolutePath(_singleFileSaveDialog.FileName);
                    EventRouter.Publish(new ReportExportRequestedEvent(assemblyQualifiedTypeName, exportFile));
                }
            }
        }
    }
}

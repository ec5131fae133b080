/*
 * Base for menu options that export reports. saveReport does nothing unless a solution is open. It
 * asks for a destination folder or file depending on the report's ExportType, starting in the
 * solution's directory and parenting the dialog to the main window. Only after the user confirms
 * with OK does it publish a ReportExportRequestedEvent. That event carries the report's
 * assembly-qualified type name, not the report object.
 */
using System.Windows.Forms;
using NCrunch.VSAddIn.UI.Win32;
using nCrunch.Client.Reports;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public abstract class ReportExportMenuOption : CombinedToolWindowMenuOption
    {
        /// <summary>
        /// Both dialogs are fields reused on every call. saveReport resets the starting location
        /// each time before showing them.
        /// </summary>
        private readonly SaveFileDialog _saveFileDialog = new SaveFileDialog
        {
            DefaultExt = ".txt", 
            Filter = "Text Files (.txt)|*.txt" 
        };

        private readonly FolderBrowserDialog _pathPicker = new FolderBrowserDialog();

        protected ReportExportMenuOption()
        {
        }

        protected void saveReport(IExportableReport report)
        {
            // The event identifies the report by its type name, so the report instance itself is
            // not sent.
            string typeName = report.GetType().AssemblyQualifiedName;

            var solution = ServiceLocator.Get<ISolution>();
            if (!solution.IsOpen)
                return;

            if (report.ExportType == ReportExportType.SingleDirectory)
            {
                _pathPicker.Description = "Select the destation path";
                _pathPicker.SelectedPath = solution.SolutionFilePath.Directory.AbsolutePath;

                // NativeHandle wraps the main window handle so that window becomes the owner of
                // the folder dialog.
                var result = _pathPicker.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()));
                if (result == DialogResult.OK)
                {
                    var directory = DirectoryPath.FromAbsolutePath(_pathPicker.SelectedPath);
                    EventRouter.Publish(new ReportExportRequestedEvent(typeName, directory));
                }
            }
            else
            {
                _saveFileDialog.InitialDirectory = solution.SolutionFilePath.Directory.AbsolutePath;
                // The file name is prefilled from the report's default, and the user can change it
                // before confirming.
                _saveFileDialog.FileName = report.DefaultFileOrDirectoryName;

                var result = _saveFileDialog.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()));
                if (result == DialogResult.OK)
                {
                    var filePath = FilePath.FromAbsolutePath(_saveFileDialog.FileName);
                    EventRouter.Publish(new ReportExportRequestedEvent(typeName, filePath));
                }
            }
        }
    }
}

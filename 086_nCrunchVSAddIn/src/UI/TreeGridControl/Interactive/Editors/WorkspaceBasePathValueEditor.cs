/*
 * Lets the user pick a workspace base path with a folder browser and writes it to the setting row.
 * The dialog starts at the row's current path, if it has one. After OK, a folder that exists and
 * has .csproj files anywhere below it needs a Yes in a warning box before the cell changes.
 * Cancelling either dialog leaves the cell untouched.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    /// <summary>
    /// Picks a workspace base path folder and asks for confirmation when the chosen folder already
    /// holds project files.
    /// </summary>
    public class WorkspaceBasePathValueEditor : TreeGridValueEditor
    {
        public override void Activate(GridContext context, System.Type valueType)
        {
            ISettingRow row = (ISettingRow) context.Row;

            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog
                                                      {
                                                          SelectedPath = ((WorkspaceBasePath)row.SelectedValue)?.DirectoryPath?.AbsolutePath
                                                      };

            if (folderBrowserDialog.ShowDialog(MainWindowHandle) != DialogResult.OK)
                return;
                
            var selectedDirectoryPath = DirectoryPath.FromAbsolutePath(folderBrowserDialog.SelectedPath);
                
            if (!AllowUpdate(selectedDirectoryPath))
                return;

            // A null path clears the setting instead of wrapping null in a WorkspaceBasePath.
            context.TreeGrid.UpdateCellValue(context.Row, selectedDirectoryPath == null ? null : new WorkspaceBasePath(selectedDirectoryPath));
        }

        private bool AllowUpdate(DirectoryPath basePath)
        {
            // Null paths and folders that do not exist are accepted without asking, because there
            // is nothing in them to check.
            if (basePath == null)
                return true;

            if (!basePath.Exists())
                return true;

            // Searches every subfolder, so a single project file deep in the tree triggers the
            // warning. The warning is shown only when at least one file is found.
            if (Directory.GetFiles(basePath.AbsolutePath, "*.csproj", SearchOption.AllDirectories).Length == 0 || Confirm())
                return true;

            return false;
        }

        private bool Confirm()
        {
            // Only a Yes answer allows the update.
            return MessageBox.Show("The requested base path already contains projects.  NCrunch regularly removes files from the workspace base path, so it should never hold your data.  Do you want to use this base path anyway?", "nCrunch", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

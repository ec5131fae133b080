/*
 * Chooses a workspace base path through a folder browser that starts at the row's current path, if
 * any. A chosen directory that exists and holds a file at any depth needs a Yes on a warning box
 * before it is written; otherwise the value is taken at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class WorkspaceBasePathValueEditor : TreeGridValueEditor
    {
        public override void Activate(GridContext context, Type valueType)
        {
            var row = (ISettingRow) context.Row;

            // Null-conditional access leaves SelectedPath null when the row has no path set.
            var folderBrowser = new FolderBrowserDialog { SelectedPath = ((WorkspaceBasePath)row.SelectedValue)?.DirectoryPath?.AbsolutePath };
            if (folderBrowser.ShowDialog(MainWindowHandle) == DialogResult.OK)
            {
                var selectedPath = DirectoryPath.FromAbsolutePath(folderBrowser.SelectedPath);
                if (confirmValue(selectedPath))
                {
                    // A null path clears the setting instead of being wrapped.
                    context.TreeGrid.UpdateCellValue(context.Row, selectedPath == null ? null : new WorkspaceBasePath(selectedPath));
                }
            }
        }

        private bool confirmValue(DirectoryPath path)
        {
            if (path == null)
                return true;

            if (!path.Exists())
                return true;

            // Searches all subdirectories, so a single file deep in the tree is enough to trigger
            // the warning.
            if (Directory.GetFiles(path.AbsolutePath, "*.*", SearchOption.AllDirectories).Length == 0)
                return true;

            return getUserWarningResult();
        }

        private bool getUserWarningResult()
        {
            return MessageBox.Show(
                "The selected directory already contains files.  Note that NCrunch will routinely remove existing files from the workspace base path in order to make space for workspaces, so you should never set this value to a directory that contains important data.  Are you sure you want to use the selected directory?",
                "Directory contains files",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

/*
 * Edits the workspace base path with a folder browser opened on the current selection, and stores
 * a WorkspaceBasePath only when confirmValue approves the choice. A missing folder is accepted
 * silently, as is an existing one with no files in any subfolder. A folder that holds files, or
 * that cannot be read, needs the user to answer Yes to a warning.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class WorkspaceBasePathValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			ISettingRow row = (ISettingRow)context.Row;
			var browser = new FolderBrowserDialog
			{
				SelectedPath =
					((WorkspaceBasePath)(row.SelectedValue))?.DirectoryPath?.AbsolutePath
			};

			if (browser.ShowDialog(MainWindowHandle) == DialogResult.OK)
			{
				// If FromAbsolutePath yields null, confirmValue accepts it and the cell is set to
				// null.
				DirectoryPath path = DirectoryPath.FromAbsolutePath(browser.SelectedPath);
				if (confirmValue(path))
					context.TreeGrid.UpdateCellValue(context.Row,
						(path == null) ? null :	new WorkspaceBasePath(path));
			}
		}

		private bool confirmValue(DirectoryPath path)
		{
			if (path == null)
				return true;

			if (path.Exists())
			{
				bool isEmpty;
				try
				{
					// Files are counted recursively across all subdirectories, so a folder that
					// contains only empty subfolders counts as empty.
					isEmpty = Directory.GetFiles(path.AbsolutePath, "*.*", SearchOption.AllDirectories).Length == 0;
				}
				catch (UnauthorizedAccessException)
				{
					// An access error counts as non-empty, so the user is warned instead of the
					// folder being accepted silently.
					isEmpty = false;
				}
				if (isEmpty)
					return true;

				if (getUserWarningResult())
					return true;

				return false;
			}
			return true;
		}

		private bool getUserWarningResult()
		{
			return
				MessageBox.Show(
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

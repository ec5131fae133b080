/*
 * Modal property-grid editor that picks a workspace base path with a folder dialog. It starts from
 * the current DirectoryPath and adopts a new folder only if the folder exists and either holds no
 * files anywhere beneath it or the user confirms a warning. Cancelling, or picking a folder that
 * is rejected, keeps the previous path; an empty result becomes null.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.ConfigTree;

public class WorkspaceBasePathEditor : UITypeEditor
{
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
    {
        return UITypeEditorEditStyle.Modal;
    }

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
    {
        // A null value opens the dialog with no preset folder.
        string usePath = value == null ? null : ((DirectoryPath) value).AbsolutePath;

        var selectFolderDialog = new FolderBrowserDialog
            { SelectedPath = usePath };

        if (selectFolderDialog.ShowDialog() == DialogResult.OK)
        {
            if (Directory.Exists(selectFolderDialog.SelectedPath))
            {
                // The search covers every subdirectory, so files nested at any depth trigger the
                // warning.
                if (Directory.GetFiles(selectFolderDialog.SelectedPath, "*.*", SearchOption.AllDirectories).Length == 0 ||
                    GetUserWarningResult())
                {
                    usePath = selectFolderDialog.SelectedPath;
                }
            }
        }

        // Null is returned when no path was ever set and none was chosen.
        if (string.IsNullOrEmpty(usePath))
            return null;

        return DirectoryPath.FromAbsolutePath(usePath);
    }

    /// <summary>
    /// Returns true only when the user answers Yes.
    /// </summary>
    private bool GetUserWarningResult()
    {
        return MessageBox.Show("The selected directory already contains files.  Note that NCrunch will routinely remove existing files from the workspace base path in order to make space for workspaces, so you should never set this value to a directory that contains important data.  Are you sure you want to use the selected directory?",
                        "Directory contains files",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) == DialogResult.Yes;
    }
}

/*
 * Property-grid editor that picks a workspace base path through a modal folder browser, starting
 * at the current value's absolute path. A chosen folder is accepted only if it exists and either
 * contains no files at any depth or the user confirms a warning. Otherwise the previous path is
 * kept.
 */
using System.Drawing.Design;
using System.ComponentModel;
using System;
using System.Windows.Forms;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class WorkspaceBasePathEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var path = value == null ? null : ((DirectoryPath)value).AbsolutePath;

            var dlg = new FolderBrowserDialog { SelectedPath = path };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                if (System.IO.Directory.Exists(dlg.SelectedPath))
                {
                    if (System.IO.Directory.GetFiles(dlg.SelectedPath, "*", System.IO.SearchOption.AllDirectories).Length == 0 || showInvalidWorkspaceErrorPrompt())
                        path = dlg.SelectedPath;
                }
            }

            // A null or empty path, such as a cancelled dialog with no prior value, clears the
            // setting by returning null.
            if (string.IsNullOrEmpty(path)) return null;
            return DirectoryPath.FromAbsolutePath(path);
        }

        private bool showInvalidWorkspaceErrorPrompt()
        {
            var response = MessageBox.Show("The directory you have selected already contains files. Are you sure you want to set this as your default workspace path?", "nCrunch configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            return response == DialogResult.Yes;
        }
    }
}

/*
 * Modal dialog that edits a list of include expressions (paths relative to a context directory,
 * possibly with wildcards), held directly as the list box items. ExpressionStrings copies the
 * items in and out as strings. The file and directory buttons turn picker results into relative
 * expressions through the shared path manager. Manual entry shows a hidden text row whose input
 * must pass the manager's IsExpressionValid before it is added. OK and Cancel only set
 * DialogResult and close, so any reading of the list happens outside the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common.IO;
using nCrunch.Common;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
	public partial class AdditionalFilesToIncludeControl : Form
	{
		/// <summary>
		/// Built from the context directory in the constructor; it supplies the pickers' starting
		/// folder, converts selections to relative expressions and validates typed ones.
		/// </summary>
		private AdditionalFilesToIncludePathManager _pathManager;
		private ListBox FilePathList;
		private TextBox ManualText;
		private Button AddButton;
		private Button RemoveButton;
		private Button AddFilesButton;
		private Button AddDirectoryButton;
		private Label HeaderLabel;
		protected Label TopLabel;
		private Label ManualLabel;
		private Button ManualOKButton;
		private Button OKButton;
		private Button CancelButton;
		private OpenFileDialog OpenFileDialog;
		private FolderBrowserDialog OpenDirectoryDialog;
		private Button ManualCancelButton;

		public AdditionalFilesToIncludeControl(DirectoryPath directoryInContext, string alternativeSettingName, string alternativeSettingDescription)
		{
			_pathManager = new AdditionalFilesToIncludePathManager(directoryInContext);
			InitializeComponent();

			// Null keeps the label text loaded from the form's resources.
			if (alternativeSettingDescription != null)
			{
				TopLabel.Text = alternativeSettingDescription;
			}

			// Null keeps the designer title "Additional Files To Include".
			if (alternativeSettingName != null)
			{
				Text = alternativeSettingName;
			}

			this.CenterToScreen();
		}

		private static void setButtonStyle(double scalingFactor, Button button)
		{
			button.Height = (int) (52*scalingFactor);
			button.Font = new Font(button.Font.FontFamily, (float) (8*(1/scalingFactor)));
		}

		protected virtual void overrideHelpText()
		{
			
		}

		private void OKButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
			Close();
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// The getter builds a new array from each item's ToString. The setter always clears first,
		/// so assigning null leaves an empty list rather than the old items.
		/// </summary>
		public string[] ExpressionStrings
		{
			get { return FilePathList.Items.Cast<object>().Select(i => i.ToString()).ToArray(); }
			set
			{
				FilePathList.Items.Clear();
				if (value != null)
				{
					FilePathList.Items.AddRange(value.Cast<object>().ToArray());
				}
			}
		}

		private void AddButton_Click(object sender, EventArgs e)
		{
			// Clearing first stops a previously typed or cancelled entry from reappearing when the
			// row is shown again.
			ManualText.Text = string.Empty;
			ManualText.Visible = ManualLabel.Visible = ManualOKButton.Visible = ManualCancelButton.Visible = true;
		}

		private void ManualOKButton_Click(object sender, EventArgs e)
		{
			// On failure the row stays open with the text intact so the user can correct it; only
			// a valid entry is added and the row hidden.
			if (!_pathManager.IsExpressionValid(ManualText.Text))
			{
				MessageBox.Show("The specified expression is invalid.  Expressions must be the relative path of an existing file or directory, with wildcards included as necessary.", "Invalid Expression", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			FilePathList.Items.Add(ManualText.Text);
			ManualText.Visible = ManualLabel.Visible = ManualOKButton.Visible = ManualCancelButton.Visible = false;
		}

		private void RemoveButton_Click(object sender, EventArgs e)
		{
			// With nothing selected the click does nothing.
			if (FilePathList.SelectedItem != null)
			{
				FilePathList.Items.Remove(FilePathList.SelectedItem);
			}
		}

		private void AddFilesButton_Click(object sender, EventArgs e)
		{
			// The picker starts in the context directory, where selections map to the shortest
			// relative paths.
			OpenFileDialog.InitialDirectory = _pathManager.DirectoryInContext.AbsolutePath;

			if (OpenFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				// Each selected file is converted and added separately, so a failure on one file
				// does not stop the others.
				foreach (var filename in OpenFileDialog.FileNames)
				{
					tryAddExpression(_pathManager.GetFileSelectionExpression(FilePath.FromAbsolutePath(filename)));
				}
			}
		}

		private void AddDirectoryButton_Click(object sender, EventArgs e)
		{
			OpenDirectoryDialog.SelectedPath = _pathManager.DirectoryInContext.AbsolutePath;

			if (OpenDirectoryDialog.ShowDialog(this) == DialogResult.OK)
			{
				var expression = _pathManager.GetDirectorySelectionExpression(DirectoryPath.FromAbsolutePath(OpenDirectoryDialog.SelectedPath));
				// The manager returns exactly "**.*" only when the chosen folder is the context
				// directory itself, which would include everything beneath it; No is the default
				// button, and choosing it adds nothing.
				if (expression == "**.*")
				{
					if (MessageBox.Show("You are adding a wildcard expression that will tell NCrunch to include ALL files under the project directory, including files that are derived from builds executed over this project.  It is strongly recommended that you avoid including files derived from the build process using this setting, as this can interfere with NCrunch's assembly referencing rules, causing abnormal build and runtime behaviour." + "  Do you want to continue?", "Files derived from build included in workspace", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.No)
					{
						return;
					}
				}
				
				tryAddExpression(expression);
			}
		}

		/// <summary>
		/// Any exception while adding is caught and reported with the same-drive message, and the
		/// expression is not added.
		/// </summary>
		public void tryAddExpression(string expression)
		{
			try
			{
				FilePathList.Items.Add(expression);
			}
			catch (Exception)
			{
				MessageBox.Show("Included files and directories must be on the same drive as the project file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void ManualCancelButton_Click(object sender, EventArgs e)
		{
			// Hides the row without adding anything; the typed text stays until the next Add
			// Manually clears it.
			ManualText.Visible = ManualLabel.Visible = ManualOKButton.Visible = ManualCancelButton.Visible = false;
		}
	}
}

/*
 * A modal Windows Forms dialog that edits a list of path expressions shown in a list box. Callers
 * load and read the list through ExpressionStrings, and the OK and Cancel buttons set DialogResult
 * before closing. The file and folder pickers start in the context directory and turn each picked
 * absolute path into a relative expression through the path manager. A typed expression must pass
 * the manager's validity check before it is added. The text box, its label and the Add and Manual
 * buttons act as one entry row that is shown and hidden together.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class AdditionalFilesToIncludeControl : Form
    {
        /// <summary>
        /// Created once from the constructor's directory, it supplies both the pickers' starting
        /// folder and the rules for making and checking expressions.
        /// </summary>
        private AdditionalFilesToIncludePathManager _pathManager;

        public AdditionalFilesToIncludeControl(DirectoryPath directoryInContext, string alternativeSettingName, string alternativeSettingDescription)
        {
            _pathManager = new AdditionalFilesToIncludePathManager(directoryInContext);

            // This must run before the caption and description are set, because TopLabel is
            // created here. A null argument keeps the designer text.
            InitializeComponent();

            if (alternativeSettingDescription != null)
                TopLabel.Text = alternativeSettingDescription;

            if (alternativeSettingName != null)
                Text = alternativeSettingName;

            CenterToScreen();
        }

        protected virtual void overrideHelpText()
        {
        }

        private void setOkClosing(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;	
            Close();
        }

        private void setCancelClosing(object sender, EventArgs e)
        {		
            DialogResult = DialogResult.Cancel;
            Close();
        }

        public string[] ExpressionStrings
        {		
            get
            {
                // Each item is turned back into a string, so the caller gets a new array rather
                // than the list box's own collection.
                return _listBox.Items.Cast<object>().Select(i => i.ToString()).ToArray();
            }
            set
            {
                _listBox.Items.Clear();
                // A null value leaves the list empty rather than failing.
                if (value != null)
                {
                    _listBox.Items.AddRange(value.Cast<object>().ToArray());
                }
            }
        }

        private void showInChanged(object sender, EventArgs e)
        {			
            // Clears any earlier entry before the row is shown again.
            _textBoxFilename.Text = string.Empty;
            _textBoxFilename.Visible = _label1.Visible = _buttonAdd.Visible = _buttonManual.Visible = true;
        }

        private void addClicked(object sender, EventArgs e)
        {
            if (!_pathManager.IsExpressionValid(_textBoxFilename.Text))
            {
                MessageBox.Show("Selected path is invalid", "Bad path", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _listBox.Items.Add(_textBoxFilename.Text);
            // The row is hidden only after a valid expression has been added; an invalid one
            // leaves the row open so it can be corrected.
            _textBoxFilename.Visible = _label1.Visible = _buttonAdd.Visible = _buttonManual.Visible = false;
        }

        private void removeClicked(object sender, EventArgs e)
        {		
            if (_listBox.SelectedItem != null)
            {
                _listBox.Items.Remove(_listBox.SelectedItem);
            }
        }

        private void addFileClicked(object sender, EventArgs e)
        {		
            // The file dialog allows multiple selection, and each chosen file becomes a separate
            // entry relative to this directory.
            _openFileDialog.InitialDirectory = _pathManager.DirectoryInContext.AbsolutePath;
            if (_openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                foreach (var path in _openFileDialog.FileNames)
                    tryAddExpression(_pathManager.GetFileSelectionExpression(FilePath.FromAbsolutePath(path)));
            }
        }

        private void addFolderClicked(object sender, EventArgs e)
        {
            _folderBrowserDialog.SelectedPath = _pathManager.DirectoryInContext.AbsolutePath;
            if (_folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
            {
                var fragment = _pathManager.GetDirectorySelectionExpression(DirectoryPath.FromAbsolutePath(_folderBrowserDialog.SelectedPath));
                if (fragment == ".")
                {
                    if (
                        MessageBox.Show("Are you sure that you wish to include the root directory for this project?",
                                        "Include all files",
                                        MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Warning,
                                        MessageBoxDefaultButton.Button2) == DialogResult.No)
                        return;
                }

                tryAddExpression(fragment);
            }
        }

        /// <summary>
        /// Adds the expression without the validity check that typed input goes through. Any
        /// exception from the list box is reported in a message box instead of being passed to the
        /// caller.
        /// </summary>
        public void tryAddExpression(string expression)
        {
            try
            {
                _listBox.Items.Add(expression);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to add path to list", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void manualPathClicked(object sender, EventArgs e)
        {
            // Hides the entry row without adding anything, the same way addClicked hides it after
            // a successful add.
            _textBoxFilename.Visible = _label1.Visible = _buttonAdd.Visible = _buttonManual.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(AdditionalFilesToIncludeControl));
            this._listBox = new ListBox();
            this._textBoxFilename = new TextBox();
            this._buttonAuto = new Button();
            this._buttonRemove = new Button();
            this._buttonSelectFile = new Button();
            this._buttonFolder = new Button();
            this.TopLabel = new Label();
            this._label1 = new Label();
            this._buttonAdd = new Button();
            this._buttonOk = new Button();
            this._buttonCancel = new Button();
            this._openFileDialog = new OpenFileDialog();
            this._folderBrowserDialog = new FolderBrowserDialog();
            this._buttonManual = new Button();
            this.SuspendLayout();
            this._listBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this._listBox.FormattingEnabled = true;
            this._listBox.Location = new Point(4, 67);
            this._listBox.Name = "_listBox";
            this._listBox.Size = new Size(399, 212);
            this._listBox.TabIndex = 0;
            this._textBoxFilename.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._textBoxFilename.Location = new Point(4, 330);
            this._textBoxFilename.Name = "_textBoxFilename";
            this._textBoxFilename.Size = new Size(271, 20);
            this._textBoxFilename.TabIndex = 5;
            this._textBoxFilename.Visible = false;
            this._buttonAuto.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._buttonAuto.Location = new Point(4, 285);
            this._buttonAuto.Name = "_buttonAuto";
            this._buttonAuto.Size = new Size(89, 21);
            this._buttonAuto.TabIndex = 1;
            this._buttonAuto.Text = "Show &as...";
            this._buttonAuto.UseVisualStyleBackColor = true;
            this._buttonAuto.Click += new EventHandler(this.showInChanged);
            this._buttonRemove.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._buttonRemove.Location = new Point(108, 285);
            this._buttonRemove.Name = "_buttonRemove";
            this._buttonRemove.Size = new Size(89, 21);
            this._buttonRemove.TabIndex = 2;
            this._buttonRemove.Text = "Remo&ve";
            this._buttonRemove.UseVisualStyleBackColor = true;
            this._buttonRemove.Click += new EventHandler(this.removeClicked);
            this._buttonSelectFile.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._buttonSelectFile.Location = new Point(211, 285);
            this._buttonSelectFile.Name = "_buttonSelectFile";
            this._buttonSelectFile.Size = new Size(89, 21);
            this._buttonSelectFile.TabIndex = 3;
            this._buttonSelectFile.Text = "Add &File";
            this._buttonSelectFile.UseVisualStyleBackColor = true;
            this._buttonSelectFile.Click += new EventHandler(this.addFileClicked);
            this._buttonFolder.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._buttonFolder.Location = new Point(312, 285);
            this._buttonFolder.Name = "_buttonFolder";
            this._buttonFolder.Size = new Size(89, 21);
            this._buttonFolder.TabIndex = 4;
            this._buttonFolder.Text = "Add Folder";
            this._buttonFolder.UseVisualStyleBackColor = true;
            this._buttonFolder.Click += new EventHandler(this.addFolderClicked);
            this.TopLabel.Location = new Point(3, 7);
            this.TopLabel.Name = "TopLabel";
            this.TopLabel.Size = new Size(400, 55);
            this.TopLabel.TabIndex = 6;
            this.TopLabel.Text = resources.GetString("TopLabel.Text");
            this._label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._label1.AutoSize = true;
            this._label1.Location = new Point(4, 314);
            this._label1.Name = "_label1";
            this._label1.Size = new Size(198, 13);
            this._label1.TabIndex = 7;
            this._label1.Text = "Expression to match in the project folder:";
            this._label1.Visible = false;
            this._buttonAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._buttonAdd.Location = new Point(281, 329);
            this._buttonAdd.Name = "_buttonAdd";
            this._buttonAdd.Size = new Size(58, 21);
            this._buttonAdd.TabIndex = 6;
            this._buttonAdd.Text = "&Add";
            this._buttonAdd.UseVisualStyleBackColor = true;
            this._buttonAdd.Visible = false;
            this._buttonAdd.Click += new EventHandler(this.addClicked);
            this._buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._buttonOk.Location = new Point(224, 371);
            this._buttonOk.Name = "_buttonOk";
            this._buttonOk.Size = new Size(88, 26);
            this._buttonOk.TabIndex = 8;
            this._buttonOk.Text = "&OK";
            this._buttonOk.UseVisualStyleBackColor = true;
            this._buttonOk.Click += new EventHandler(this.setOkClosing);
            this._buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._buttonCancel.Location = new Point(315, 371);
            this._buttonCancel.Name = "_buttonCancel";
            this._buttonCancel.Size = new Size(88, 26);
            this._buttonCancel.TabIndex = 9;
            this._buttonCancel.Text = "&Cancel";
            this._buttonCancel.UseVisualStyleBackColor = true;
            this._buttonCancel.Click += new EventHandler(this.setCancelClosing);
            this._openFileDialog.Filter = "All assemblies|*.*";
            this._openFileDialog.Multiselect = true;
            this._folderBrowserDialog.ShowNewFolderButton = false;
            this._buttonManual.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this._buttonManual.Location = new Point(343, 329);
            this._buttonManual.Name = "_buttonManual";
            this._buttonManual.Size = new Size(58, 21);
            this._buttonManual.TabIndex = 7;
            this._buttonManual.Text = "&Manual";
            this._buttonManual.UseVisualStyleBackColor = true;
            this._buttonManual.Visible = false;
            this._buttonManual.Click += new EventHandler(this.manualPathClicked);
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(407, 403);
            base.Controls.Add(this._buttonManual);
            base.Controls.Add(this._buttonCancel);
            base.Controls.Add(this._buttonOk);
            base.Controls.Add(this._buttonAdd);
            base.Controls.Add(this._label1);
            base.Controls.Add(this.TopLabel);
            base.Controls.Add(this._buttonFolder);
            base.Controls.Add(this._buttonSelectFile);
            base.Controls.Add(this._buttonRemove);
            base.Controls.Add(this._buttonAuto);
            base.Controls.Add(this._textBoxFilename);
            base.Controls.Add(this._listBox);
            base.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "AdditionalFilesToIncludeControl";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            this.Text = "Additional Resources";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
        #endregion

        private IContainer components = null;
        private ListBox _listBox;
        private TextBox _textBoxFilename;
        private Button _buttonAuto;
        private Button _buttonRemove;
        private Button _buttonSelectFile;
        private Button _buttonFolder;
        /// <summary>
        /// Protected so that code deriving from this form can replace the description text.
        /// </summary>
        protected Label TopLabel;
        private Label _label1;
        private Button _buttonAdd;
        private Button _buttonOk;
        private Button _buttonCancel;
        private OpenFileDialog _openFileDialog;
        private FolderBrowserDialog _folderBrowserDialog;
        private Button _buttonManual;
    }
}

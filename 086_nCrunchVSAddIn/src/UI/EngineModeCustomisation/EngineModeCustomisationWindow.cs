/*
 * Edits a working copy of the client's engine modes in a form. Each time the form becomes visible,
 * the stored modes are cloned on the core thread and bound back on the UI thread. The list, the
 * name box, the scope box and the settings grid each rebind from the selected list index. Save
 * checks for duplicate name-and-scope pairs, then queues the whole list back to the settings
 * block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
    public class EngineModeCustomisationWindow : Form
    {
        /// <summary>
        /// Clones of the stored modes, in list order; edits change only these until Save.
        /// </summary>
        private IList<EngineMode> engineModes = new List<EngineMode>();
        /// <summary>
        /// Mode shown in the name, scope and grid fields; it is not cleared when the selection
        /// becomes empty.
        /// </summary>
        private EngineMode selectedEngineMode = null;
        /// <summary>
        /// Rebuilt on each settings bind; grid edits are applied through it.
        /// </summary>
        private EngineModeSettingsTreeBinder bindings;
        /// <summary>
        /// Bold form of the grid's palette font, used for rows flagged IsBold. It is built after
        /// InitializeComponent because settingsGrid must exist by then.
        /// </summary>
        private readonly System.Drawing.Font settingsFont;

        private IContainer components = null;
        private SplitContainer splitContainer;
        private Button saveButton;
        private Button cancelButton;
        private GroupBox engineModesGroupBox;
        private ListBox engineModesList;
        private Button removeEngineModeButton;
        private Button addEngineModeButton;
        private GroupBox settingsGroupBox;
        private TextBox engineModeName;
        private Label nameLabel;
        private Button moveDownButton;
        private Button moveUpButton;
        private TreeGrid settingsGrid;
        private Label settingsLabel;
        private ComboBox engineModeScope;
        private Label scopeLabel;
        private ImageList treeImages;

        public EngineModeCustomisationWindow()
        {
            InitializeComponent();

            settingsFont = new Font(settingsGrid.Palette.Font, FontStyle.Bold);
        }

        private void OnVisibleChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Reloads on each show, so edits that were cancelled earlier are thrown away.
                if (Visible)
                    LoadEngineModes();
            });
        }

        private void LoadEngineModes()
        {
            BindWithNoEngineMode();

            // Reads settings on the core thread, then binds controls on the UI thread.
            QueuedActionHandler.QueueCoreAction(() =>
            {
                engineModes = ServiceLocator.Get<IClientSettingsBlock>().EngineModes.Select(s => s.Clone()).ToList();
                QueuedActionHandler.QueueUIAction(() =>
                {
                    BindEngineModes();
                    BindSelectedEngineMode();
                    addEngineModeButton.Enabled = true;
                    saveButton.Enabled = true;
                });
            });
        }

        private void BindWithNoEngineMode()
        {
            settingsGrid.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>()), typeof(EngineModeSettingRow));
        }

        private void BindEngineModes()
        {
            // Keeps the old index and clamps it to the new length: if index 3 was selected and 3
            // items remain, min(3, 2) = 2; an empty list gives -1.
            var listSelectionIndex = engineModesList.SelectedIndex;

            engineModesList.Items.Clear();

            foreach (var engineMode in engineModes)
                engineModesList.Items.Add(engineMode.Id.Name + " (" + TranslateScope(engineMode.Id.Scope) + ")");

            engineModesList.SelectedIndex = Math.Min(listSelectionIndex, engineModesList.Items.Count - 1);

            // The button allows removal only while more than one mode exists, so it can never
            // empty the list.
            removeEngineModeButton.Enabled = engineModes.Count > 1;

            UpdateFields();

            BindSelectedEngineModeSettings();
        }

        /// <summary>
        /// Builds the label text shown in the list; any scope not handled here throws.
        /// </summary>
        private string TranslateScope(EngineModeScope scope)
        {
            switch (scope)
            {
                case EngineModeScope.Global: return "Global";
                case EngineModeScope.SnapshotUser: return "User";
                case EngineModeScope.SnapshotShared: return "Solution";
            }

            throw new Exception("Unknown engine mode scope.");
        }

        private void UpdateFields()
        {
            // With 3 items, index 2 enables Up but not Down, and index 0 enables only Down.
            moveUpButton.Enabled = engineModesList.Items.Count > 1 && engineModesList.SelectedIndex >= 1;
            moveDownButton.Enabled = engineModesList.Items.Count > 1 && engineModesList.SelectedIndex >= 0 && engineModesList.SelectedIndex < engineModesList.Items.Count - 1;

            // Clear any settings bindings on the grid we manage - ready for the next one.

            settingsGrid.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>()), typeof(EngineModeSettingRow));

            if (engineModesList.SelectedIndex < 0)
                BindWithNoEngineMode();

            var enabled = engineModesList.SelectedIndex >= 0;

            engineModeScope.Enabled = enabled;
            engineModeName.Enabled = enabled;
        }

        private void BindSelectedEngineMode()
        {
            if (engineModesList.SelectedIndex < 0)
            {
                engineModeName.Text = string.Empty;
                // No mode is selected, so the scope box falls back to its first item.
                engineModeScope.SelectedIndex = 0;
            }
            else
            {
                selectedEngineMode = engineModes[engineModesList.SelectedIndex];

                // The name is set before the scope because a scope change fires OnScopeChanged,
                // which rebuilds the Id from the name box.
                engineModeName.Text = selectedEngineMode.Id.Name;
                // The cast relies on the combo items being in the same order as the
                // EngineModeScope numeric values.
                engineModeScope.SelectedIndex = (int)selectedEngineMode.Id.Scope;
            }

            // Clear any settings bindings on the grid we manage - ready for the next one.

            UpdateFields();

            BindSelectedEngineModeSettings();
        }

        private void BindSelectedEngineModeSettings()
        {
            if (engineModesList.SelectedIndex < 0)
            {
                BindWithNoEngineMode();
                return;
            }

            bindings = new EngineModeSettingsTreeBinder();
            bindings.BindToEngineMode(selectedEngineMode);

            // Hooks bold formatting onto the Value column only.
            foreach (TreeGridColumn column in settingsGrid.Columns)
                if (column.Title == "Value")
                    column.GetCustomTextFormat += OnGetCustomTextFormat;

            settingsGrid.BindToRows(bindings.Rows, typeof(EngineModeSettingRow));
        }

        /// <summary>
        /// Returns a bold format for rows flagged IsBold and null for all other rows.
        /// </summary>
        private TreeGridTextFormat OnGetCustomTextFormat(TreeGridRow row)
        {
            if (((EngineModeSettingTreeRow) row).IsBold)
            {
                return new TreeGridTextFormat()
                {
                    Font = settingsFont
                };
            }

            return null;
        }

        private void OnSaveButtonClicked(object sender, EventArgs e)
        {
            // Moving focus fires the name box's Leave event, so a name that was typed but not yet
            // committed is applied before the save checks run.
            saveButton.Select();

            ErrorHandler.DoWithErrorHandling(OnSave);
        }

        private void OnCancelButtonClicked(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OnCancel);
        }

        private void OnEngineModeNameChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OnNameChanged);
        }

        private void OnEngineModeSelectionChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OnSelectionChanged);
        }

        private void OnEngineModeScopeSelectionChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OnScopeChanged);
        }

        private void OnAddButtonClicked(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OnAdd);
        }

        private void OnRemoveButtonClicked(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OnRemove);
        }

        private void OnMoveUpButtonClicked(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OnMoveUp);
        }

        private void OnMoveDownButtonClicked(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(OnMoveDown);
        }

        private void OnMoveSelectedItem(int direction)
        {
            // The list index still points at the old position here. For example, with 3 items and
            // index 1 moving down, the item is removed and reinserted at 2.
            var item = engineModes[engineModesList.SelectedIndex];
            engineModes.Remove(item);
            engineModes.Insert(engineModesList.SelectedIndex + direction, item);

            engineModesList.BeginUpdate();
            // The selection changes before the rebind, so BindEngineModes keeps the new index and
            // the moved item stays selected. BeginUpdate and EndUpdate suppress redraws in
            // between.
            engineModesList.SelectedIndex += direction;
            BindEngineModes();
            engineModesList.EndUpdate();
        }

        private void OnSettingValueChangedByUser(TreeGridRow treeGridRow, object data)
        {
            // Passes the edit to the binder of the mode that is currently bound.
            ErrorHandler.DoWithErrorHandling(() => bindings.SetNewValue((EngineModeSettingRow) treeGridRow, data));
        }

        private void OnSave()
        {
            foreach (var engineMode in engineModes)
            {
                // Stops at the first clash and leaves the window open without saving.
                if (engineModes.Any(m => !ReferenceEquals(m, engineMode) && m.Id.Name == engineMode.Id.Name && m.Id.Scope == engineMode.Id.Scope))
                {
                    MessageBox.Show("An engine mode with this name and scope already exists.", "Duplicate Engine Mode");
                    return;
                }
            }

            var modesToSave = engineModes;
            // Sends an array copy of the list on the core thread, then closes without waiting for
            // it.
            QueuedActionHandler.QueueCoreAction(() => ServiceLocator.Get<IClientSettingsBlock>().SetEngineModes(modesToSave.ToArray()));

            Close();
        }

        private void OnCancel()
        {
            Close();
        }

        /// <summary>
        /// Runs when the name box loses focus, not on each keystroke.
        /// </summary>
        private void OnNameChanged()
        {
            if (selectedEngineMode == null)
                return;

            var scope = (EngineModeScope)engineModeScope.SelectedIndex;

            // On a clash, the Id is left unchanged and focus returns to the box so the name can be
            // corrected.
            if (engineModes.Any(m => !ReferenceEquals(m, selectedEngineMode) && m.Id.Name == engineModeName.Text && m.Id.Scope == scope))
            {
                MessageBox.Show("An engine mode with this name and scope already exists.", "Duplicate Engine Mode");
                engineModeName.Focus();
                return;
            }

            selectedEngineMode.Id = new EngineModeId(engineModeName.Text, scope);
            BindEngineModes();
        }

        private void OnSelectionChanged()
        {
            BindSelectedEngineMode();
        }

        private void OnScopeChanged()
        {
            if (selectedEngineMode == null)
                return;

            selectedEngineMode.Id = new EngineModeId(engineModeName.Text, (EngineModeScope)engineModeScope.SelectedIndex);
            BindEngineModes();
        }

        private void OnAdd()
        {
            // New modes get a generated name and Global scope, are appended to the end, are
            // selected, and the name box is focused for renaming.
            var engineMode = new EngineMode(new EngineModeId(NewEngineModeNameGenerator.GenerateName(engineModes), EngineModeScope.Global));
            engineModes.Add(engineMode);
            BindEngineModes();
            engineModesList.SelectedIndex = engineModesList.Items.Count - 1;
            BindSelectedEngineMode();
            engineModeName.Focus();
        }

        private void OnRemove()
        {
            if (engineModesList.SelectedIndex < 0)
                return;

            // After removal, BindEngineModes clamps the selection to the shortened list.
            engineModes.Remove(engineModes[engineModesList.SelectedIndex]);
            BindEngineModes();
            BindSelectedEngineMode();
        }

        private void OnMoveUp()
        {
            OnMoveSelectedItem(-1);
        }

        private void OnMoveDown()
        {
            OnMoveSelectedItem(1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires the events. The name commits on Leave. The scope items are
        /// listed as Solution, User, Global, and their indexes are cast to EngineModeScope.
        /// VisibleChanged triggers loading.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(EngineModeCustomisationWindow));
            splitContainer = new SplitContainer();
            engineModesGroupBox = new GroupBox();
            moveDownButton = new Button();
            moveUpButton = new Button();
            removeEngineModeButton = new Button();
            addEngineModeButton = new Button();
            engineModesList = new ListBox();
            settingsGroupBox = new GroupBox();
            settingsLabel = new Label();
            engineModeScope = new ComboBox();
            scopeLabel = new Label();
            settingsGrid = new TreeGrid();
            engineModeName = new TextBox();
            nameLabel = new Label();
            saveButton = new Button();
            cancelButton = new Button();
            treeImages = new ImageList(components);
            splitContainer.Panel1.SuspendLayout();
            splitContainer.Panel2.SuspendLayout();
            splitContainer.SuspendLayout();
            engineModesGroupBox.SuspendLayout();
            settingsGroupBox.SuspendLayout();
            SuspendLayout();
            //
            // splitContainer
            //
            splitContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            splitContainer.Location = new Point(0, 2);
            splitContainer.Name = "splitContainer";
            splitContainer.Orientation = Orientation.Horizontal;
            splitContainer.Panel1.Controls.Add(engineModesGroupBox);
            splitContainer.Panel2.Controls.Add(settingsGroupBox);
            splitContainer.Size = new Size(594, 590);
            splitContainer.SplitterDistance = 218;
            splitContainer.TabIndex = 3;
            //
            // engineModesGroupBox
            //
            engineModesGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            engineModesGroupBox.Controls.Add(moveDownButton);
            engineModesGroupBox.Controls.Add(moveUpButton);
            engineModesGroupBox.Controls.Add(removeEngineModeButton);
            engineModesGroupBox.Controls.Add(addEngineModeButton);
            engineModesGroupBox.Controls.Add(engineModesList);
            engineModesGroupBox.Location = new Point(0, 0);
            engineModesGroupBox.Name = "engineModesGroupBox";
            engineModesGroupBox.Size = new Size(591, 213);
            engineModesGroupBox.TabIndex = 6;
            engineModesGroupBox.TabStop = false;
            engineModesGroupBox.Text = "Engine Modes";
            //
            // moveDownButton
            //
            moveDownButton.Location = new Point(421, 169);
            moveDownButton.Name = "moveDownButton";
            moveDownButton.Size = new Size(124, 26);
            moveDownButton.TabIndex = 10;
            moveDownButton.Text = "Move Down";
            moveDownButton.UseVisualStyleBackColor = true;
            moveDownButton.Click += new EventHandler(OnMoveDownButtonClicked);
            //
            // moveUpButton
            //
            moveUpButton.Location = new Point(292, 169);
            moveUpButton.Name = "moveUpButton";
            moveUpButton.Size = new Size(124, 26);
            moveUpButton.TabIndex = 9;
            moveUpButton.Text = "Move Up";
            moveUpButton.UseVisualStyleBackColor = true;
            moveUpButton.Click += new EventHandler(OnMoveUpButtonClicked);
            //
            // removeEngineModeButton
            //
            removeEngineModeButton.Location = new Point(163, 169);
            removeEngineModeButton.Name = "removeEngineModeButton";
            removeEngineModeButton.Size = new Size(124, 26);
            removeEngineModeButton.TabIndex = 8;
            removeEngineModeButton.Text = "Remove";
            removeEngineModeButton.UseVisualStyleBackColor = true;
            removeEngineModeButton.Click += new EventHandler(OnRemoveButtonClicked);
            //
            // addEngineModeButton
            //
            addEngineModeButton.Location = new Point(34, 169);
            addEngineModeButton.Name = "addEngineModeButton";
            addEngineModeButton.Size = new Size(124, 26);
            addEngineModeButton.TabIndex = 7;
            addEngineModeButton.Text = "Add";
            addEngineModeButton.UseVisualStyleBackColor = true;
            addEngineModeButton.Click += new EventHandler(OnAddButtonClicked);
            //
            // engineModesList
            //
            engineModesList.FormattingEnabled = true;
            engineModesList.IntegralHeight = false;
            engineModesList.Location = new Point(6, 16);
            engineModesList.Name = "engineModesList";
            engineModesList.Size = new Size(579, 147);
            engineModesList.TabIndex = 6;
            engineModesList.SelectedIndexChanged += new EventHandler(OnEngineModeSelectionChanged);
            //
            // settingsGroupBox
            //
            settingsGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            settingsGroupBox.Controls.Add(settingsLabel);
            settingsGroupBox.Controls.Add(engineModeScope);
            settingsGroupBox.Controls.Add(scopeLabel);
            settingsGroupBox.Controls.Add(settingsGrid);
            settingsGroupBox.Controls.Add(engineModeName);
            settingsGroupBox.Controls.Add(nameLabel);
            settingsGroupBox.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            settingsGroupBox.Location = new Point(3, 3);
            settingsGroupBox.Name = "settingsGroupBox";
            settingsGroupBox.Size = new Size(588, 363);
            settingsGroupBox.TabIndex = 0;
            settingsGroupBox.TabStop = false;
            settingsGroupBox.Text = "Selected Engine Mode";
            //
            // settingsLabel
            //
            settingsLabel.AutoSize = true;
            settingsLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            settingsLabel.Location = new Point(0, 95);
            settingsLabel.Name = "settingsLabel";
            settingsLabel.Size = new Size(263, 13);
            settingsLabel.TabIndex = 5;
            settingsLabel.Text = "Engine mode settings:";
            //
            // engineModeScope
            //
            engineModeScope.DropDownStyle = ComboBoxStyle.DropDownList;
            engineModeScope.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            engineModeScope.FormattingEnabled = true;
            engineModeScope.Items.AddRange(new object[] { "Solution", "User", "Global" });
            engineModeScope.Location = new Point(57, 55);
            engineModeScope.Name = "engineModeScope";
            engineModeScope.Size = new Size(206, 21);
            engineModeScope.TabIndex = 4;
            engineModeScope.SelectedIndexChanged += new EventHandler(OnEngineModeScopeSelectionChanged);
            //
            // scopeLabel
            //
            scopeLabel.AutoSize = true;
            scopeLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            scopeLabel.Location = new Point(12, 58);
            scopeLabel.Name = "scopeLabel";
            scopeLabel.Size = new Size(38, 13);
            scopeLabel.TabIndex = 3;
            scopeLabel.Text = "Scope:";
            //
            // settingsGrid
            //
            settingsGrid.AllowColumnActions = false;
            settingsGrid.AllowDrop = true;
            settingsGrid.BackColor = Color.FromArgb(255, 255, 255);
            settingsGrid.Location = new Point(3, 115);
            settingsGrid.Name = "settingsGrid";
            settingsGrid.ShowColumnHeaders = true;
            settingsGrid.Size = new Size(579, 242);
            settingsGrid.TabIndex = 2;
            settingsGrid.Text = "settingsGrid";
            settingsGrid.TreeImagesPrimary = treeImages;
            settingsGrid.TreeImagesSecondary = null;
            settingsGrid.CellValueChangedByUser += new CellValueChangedEventHandler(OnSettingValueChangedByUser);
            //
            // engineModeName
            //
            engineModeName.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            engineModeName.Location = new Point(57, 23);
            engineModeName.Name = "engineModeName";
            engineModeName.Size = new Size(505, 20);
            engineModeName.TabIndex = 1;
            engineModeName.Leave += new EventHandler(OnEngineModeNameChanged);
            //
            // nameLabel
            //
            nameLabel.AutoSize = true;
            nameLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            nameLabel.Location = new Point(12, 26);
            nameLabel.Name = "nameLabel";
            nameLabel.Size = new Size(35, 13);
            nameLabel.TabIndex = 0;
            nameLabel.Text = "Name:";
            //
            // saveButton
            //
            saveButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            saveButton.Location = new Point(399, 602);
            saveButton.Name = "saveButton";
            saveButton.Size = new Size(92, 26);
            saveButton.TabIndex = 4;
            saveButton.Text = "Save";
            saveButton.UseVisualStyleBackColor = true;
            saveButton.Click += new EventHandler(OnSaveButtonClicked);
            //
            // cancelButton
            //
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.Location = new Point(495, 602);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(92, 26);
            cancelButton.TabIndex = 5;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += new EventHandler(OnCancelButtonClicked);
            //
            // treeImages
            //
            treeImages.ImageStream = (ImageListStreamer)resources.GetObject("treeImages.ImageStream");
            treeImages.TransparentColor = Color.Transparent;
            treeImages.Images.SetKeyName(0, "Setting");
            //
            // EngineModeCustomisationWindow
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(591, 636);
            Controls.Add(cancelButton);
            Controls.Add(saveButton);
            Controls.Add(splitContainer);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EngineModeCustomisationWindow";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Customise Engine Modes";
            VisibleChanged += new EventHandler(OnVisibleChanged);
            splitContainer.Panel1.ResumeLayout(false);
            splitContainer.Panel2.ResumeLayout(false);
            splitContainer.ResumeLayout(false);
            engineModesGroupBox.ResumeLayout(false);
            settingsGroupBox.ResumeLayout(false);
            settingsGroupBox.PerformLayout();
            ResumeLayout(false);
        }
    }
}

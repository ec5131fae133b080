/*
 * A modal dialog for editing a project's implicit dependencies. The Value setter loads the edited
 * project and its current dependencies, then fills the upper list with every other project in the
 * solution. It also picks the captions and help target from the value's runtime type. The user
 * moves the selected names between the two lists with the add and remove buttons, which keep each
 * list sorted. After an OK result the caller reads Value, which builds a value of the same kind
 * from everything in the lower list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class ProjectDependenciesControl : Form
    {
        /// <summary>
        /// Project whose dependencies are being edited; it is kept out of the available list so a
        /// project is never offered as its own dependency.
        /// </summary>
        private ComponentUniqueName uniqueName;
        private string helpUrl;
        /// <summary>
        /// True when the value passed in was a CopiedProjectDependenciesValue; it decides both the
        /// type Value returns and the captions shown.
        /// </summary>
        private bool copiesDependencies;
        private IContainer components;
        private ProjectUniqueNameListBox availableProjectsListBox;
        private Label availableProjectsLabel;
        private ProjectUniqueNameListBox dependenciesListBox;
        private Button addButton;
        private Button removeButton;
        private Label dependenciesLabel;
        protected Label TopLabel;
        private Button okButton;
        private Button cancelButton;
        private LinkLabel helpLinkLabel;

        public ProjectDependenciesControl()
        {
            InitializeComponent();
        }

        public ImplicitProjectDependenciesValue Value
        {
            get
            {
                // Reads every item in the dependencies list, not just the selected ones, and keeps
                // the copied or implicit kind of the value that was set.
                if (copiesDependencies)
                    return new CopiedProjectDependenciesValue(uniqueName, dependenciesListBox.GetUniqueProjectNames());

                return new ImplicitProjectDependenciesValue(uniqueName, dependenciesListBox.GetUniqueProjectNames());
            }
            set
            {
                // Order matters here: the name and the dependency list must be in place before
                // PopulateAvailableProjects runs, because it excludes both from the available
                // list.
                uniqueName = value.UniqueName;
                dependenciesListBox.SetProjectPaths(value.ValueContent);
                PopulateAvailableProjects();
                copiesDependencies = value is CopiedProjectDependenciesValue;
                UpdateCaptions();
            }
        }

        /// <summary>
        /// Only the window title, the top label and the link target change; the link's visible text
        /// keeps the value set in InitializeComponent.
        /// </summary>
        private void UpdateCaptions()
        {
            if (copiesDependencies)
            {
                Text = "VS2010 Style Project Dependencies";
                TopLabel.Text = "The following implicit dependencies will be copied from the original project";
                helpUrl = "https://docs.product.example/copied-project-dependencies/";
            }
            else
            {
                Text = "Implicit Project Dependencies";
                TopLabel.Text = "The following projects are implicit dependencies for this build configuration";
                helpUrl = "https://docs.product.example/implicit-project-references/";
            }
        }

        private void PopulateAvailableProjects()
        {
            var solution = ServiceLocator.Get<ISolution>();
            List<string> excludedNames = dependenciesListBox.GetUniqueProjectNames().ToList();
            excludedNames.Add(uniqueName.ToString());

            // Example: with solution projects A, B and C, editing A with dependency B leaves only
            // C available. Except also drops duplicate names.
            var list = solution.GetAllProjects().Select(project => project.UniqueName.ToString()).Except(excludedNames);

            availableProjectsListBox.SetProjectPaths(list);
        }

        private void addButton_Click(object sender, EventArgs e)
        {
            // Moves the selected names down into the dependencies list, where
            // AddProjectUniqueNames sorts them in and leaves them selected. The remove handler
            // does the reverse.
            var selectedNames = availableProjectsListBox.GetSelectedProjectUniqueName();
            availableProjectsListBox.RemoveProjectUniqueName(selectedNames);
            dependenciesListBox.AddProjectUniqueNames(selectedNames);
        }

        private void removeButton_Click(object sender, EventArgs e)
        {
            var selectedNames = dependenciesListBox.GetSelectedProjectUniqueName();
            dependenciesListBox.RemoveProjectUniqueName(selectedNames);
            availableProjectsListBox.AddProjectUniqueNames(selectedNames);
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // The caller's ShowDialog returns the DialogResult set here, so it must be assigned
            // before Close.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void helpLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens whichever help target UpdateCaptions last chose, through the shell.
            Process.Start(helpUrl);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: available projects on top, the add and remove buttons between, and
        /// dependencies below. Both lists allow extended multi-selection, so several names can move
        /// at once.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ProjectDependenciesControl));
            availableProjectsLabel = new System.Windows.Forms.Label();
            availableProjectsListBox = new nCrunch.VSAddIn.UI.ConfigTree.CustomEditors.ProjectUniqueNameListBox();
            addButton = new System.Windows.Forms.Button();
            removeButton = new System.Windows.Forms.Button();
            dependenciesLabel = new System.Windows.Forms.Label();
            TopLabel = new System.Windows.Forms.Label();
            dependenciesListBox = new nCrunch.VSAddIn.UI.ConfigTree.CustomEditors.ProjectUniqueNameListBox();
            okButton = new System.Windows.Forms.Button();
            cancelButton = new System.Windows.Forms.Button();
            helpLinkLabel = new System.Windows.Forms.LinkLabel();
            SuspendLayout();
            // 
            // label1
            // 
            availableProjectsLabel.AutoSize = true;
            availableProjectsLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            availableProjectsLabel.Location = new System.Drawing.Point(1, 93);
            availableProjectsLabel.Name = "label1";
            availableProjectsLabel.Size = new System.Drawing.Size(109, 13);
            availableProjectsLabel.TabIndex = 1;
            availableProjectsLabel.Text = "Available Projects:";
            // 
            // button1
            // 
            addButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 2);
            addButton.Location = new System.Drawing.Point(338, 276);
            addButton.Name = "button1";
            addButton.Size = new System.Drawing.Size(88, 28);
            addButton.TabIndex = 1;
            addButton.Text = "🠋";
            addButton.UseVisualStyleBackColor = true;
            addButton.Click += new System.EventHandler(addButton_Click);
            // 
            // button2
            // 
            removeButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 2);
            removeButton.Location = new System.Drawing.Point(432, 276);
            removeButton.Name = "button2";
            removeButton.Size = new System.Drawing.Size(85, 28);
            removeButton.TabIndex = 2;
            removeButton.Text = "🠉";
            removeButton.UseVisualStyleBackColor = true;
            removeButton.Click += new System.EventHandler(removeButton_Click);
            // 
            // label2
            // 
            dependenciesLabel.AutoSize = true;
            dependenciesLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            dependenciesLabel.Location = new System.Drawing.Point(1, 291);
            dependenciesLabel.Name = "label2";
            dependenciesLabel.Size = new System.Drawing.Size(229, 13);
            dependenciesLabel.TabIndex = 5;
            dependenciesLabel.Text = "Implicit Project Dependencies In This Configuration:";
            // 
            // TopLabel
            // 
            TopLabel.Location = new System.Drawing.Point(1, 9);
            TopLabel.Name = "TopLabel";
            TopLabel.Size = new System.Drawing.Size(500, 55);
            TopLabel.TabIndex = 7;
            TopLabel.Text = resources.GetString("TopLabel.Text");
            // 
            // listBox2
            // 
            dependenciesListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            dependenciesListBox.FormattingEnabled = true;
            dependenciesListBox.Location = new System.Drawing.Point(1, 307);
            dependenciesListBox.Name = "listBox2";
            dependenciesListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            dependenciesListBox.Size = new System.Drawing.Size(516, 173);
            dependenciesListBox.TabIndex = 3;
            // 
            // listBox1
            // 
            availableProjectsListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            availableProjectsListBox.FormattingEnabled = true;
            availableProjectsListBox.Location = new System.Drawing.Point(1, 110);
            availableProjectsListBox.Name = "listBox1";
            availableProjectsListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            availableProjectsListBox.Size = new System.Drawing.Size(516, 160);
            availableProjectsListBox.TabIndex = 0;
            // 
            // button3
            // 
            okButton.Location = new System.Drawing.Point(315, 486);
            okButton.Name = "button3";
            okButton.Size = new System.Drawing.Size(98, 28);
            okButton.TabIndex = 4;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new System.EventHandler(okButton_Click);
            // 
            // button4
            // 
            cancelButton.Location = new System.Drawing.Point(419, 486);
            cancelButton.Name = "button4";
            cancelButton.Size = new System.Drawing.Size(98, 28);
            cancelButton.TabIndex = 5;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += new System.EventHandler(cancelButton_Click);
            // 
            // linkLabel1
            // 
            helpLinkLabel.AutoSize = true;
            helpLinkLabel.Location = new System.Drawing.Point(1, 64);
            helpLinkLabel.Name = "linkLabel1";
            helpLinkLabel.Size = new System.Drawing.Size(272, 13);
            helpLinkLabel.TabIndex = 8;
            helpLinkLabel.TabStop = true;
            helpLinkLabel.Text = "https://docs.product.example/implicit-project-references/";
            helpLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(helpLinkLabel_LinkClicked);
            // 
            // ProjectDependenciesControl
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(520, 519);
            Controls.Add(helpLinkLabel);
            Controls.Add(cancelButton);
            Controls.Add(okButton);
            Controls.Add(TopLabel);
            Controls.Add(dependenciesLabel);
            Controls.Add(removeButton);
            Controls.Add(addButton);
            Controls.Add(dependenciesListBox);
            Controls.Add(availableProjectsLabel);
            Controls.Add(availableProjectsListBox);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            Name = "ProjectDependenciesControl";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "Implicit Project Dependencies";
            ResumeLayout(false);
            PerformLayout();

        }
    }
}

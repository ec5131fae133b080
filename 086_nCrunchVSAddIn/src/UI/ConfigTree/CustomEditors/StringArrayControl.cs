/*
 * A resizable dialog for editing a list of strings, one entry per line of a multiline text box.
 * Value and Values both split the text into lines and keep only the lines that IsEmptyOrNull
 * rejects. Their setters join the entries with CRLF and show an empty box for null.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class StringArrayControl : Form
    {
        private IContainer components;
        private Label instructionsLabel;
        private TextBox valuesTextBox;
        private Button cancelButton;
        private Button okButton;

        public StringArrayControl()
        {
            InitializeComponent();
        }

        public StringArrayValue Value
        {
            get
            {
                // Lines for which IsEmptyOrNull holds are dropped, so a blank line between entries
                // is not kept when the text is read back.
                return new StringArrayValue(valuesTextBox.Text.SplitByLineEndings().Where(s => !s.IsEmptyOrNull()).ToArray());
            }
            set
            {
                // Both a null value and null content show an empty box.
                if (value == null || value.ValueContent == null)
                    valuesTextBox.Text = string.Empty;
                else
                    valuesTextBox.Text = value.ValueContent.JoinAsStrings("\r\n");
            }
        }

        /// <summary>
        /// Same text conversion as Value, but on a plain string array.
        /// </summary>
        public string[] Values
        {
            get
            {
                return valuesTextBox.Text.SplitByLineEndings().Where(s => !s.IsEmptyOrNull()).ToArray();
            }
            set
            {
                if (value == null)
                    valuesTextBox.Text = string.Empty;
                else
                    valuesTextBox.Text = value.JoinAsStrings("\r\n");
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // StringArrayEditor checks this result, and only OK makes it read Value back.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(StringArrayControl));
            instructionsLabel = new System.Windows.Forms.Label();
            valuesTextBox = new System.Windows.Forms.TextBox();
            cancelButton = new System.Windows.Forms.Button();
            okButton = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // label1
            // 
            instructionsLabel.AutoSize = true;
            instructionsLabel.Location = new System.Drawing.Point(4, 3);
            instructionsLabel.Name = "label1";
            instructionsLabel.Size = new System.Drawing.Size(325, 13);
            instructionsLabel.TabIndex = 0;
            instructionsLabel.Text = "Edit the following one-per-line strings (excluding the quotes):";
            // 
            // textBox1
            // 
            valuesTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            valuesTextBox.Location = new System.Drawing.Point(7, 23);
            valuesTextBox.Multiline = true;
            valuesTextBox.Name = "textBox1";
            valuesTextBox.Size = new System.Drawing.Size(322, 238);
            valuesTextBox.TabIndex = 1;
            // 
            // button4
            // 
            cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            cancelButton.Location = new System.Drawing.Point(255, 267);
            cancelButton.Name = "button4";
            cancelButton.Size = new System.Drawing.Size(74, 27);
            cancelButton.TabIndex = 2;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += new System.EventHandler(cancelButton_Click);
            // 
            // button3
            // 
            okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            okButton.Location = new System.Drawing.Point(175, 267);
            okButton.Name = "button3";
            okButton.Size = new System.Drawing.Size(74, 27);
            okButton.TabIndex = 3;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new System.EventHandler(okButton_Click);
            // 
            // StringArrayControl
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(332, 296);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            Controls.Add(valuesTextBox);
            Controls.Add(instructionsLabel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "StringArrayControl";
            ShowIcon = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
            PerformLayout();

        }
    }
}

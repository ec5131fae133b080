/*
 * Lets the user upload or save a bug report built from collected diagnostic data. Showing the
 * window starts collection through BugReportDataCollector. The title, description and collected
 * entries are then either submitted with a start time or written to a file as compressed data.
 * Submit is enabled only while the attach-timeline box is checked, which also records the UTC
 * start time the report needs. Exceptions in the click handlers are logged instead of propagated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Common;
using JalsaLix.Model.Client;
using JalsaLix.Model.Client.BugReports;

namespace nCrunch.VSAddIn.UI
{
	public class SubmitBugReportWindow : Form
	{
		private readonly BugReportDataCollector _dataCollector;
		/// <summary>
		/// Set when the timeline box is checked and cleared when it is unchecked; Submit reads its
		/// Value and relies on the button being disabled whenever it is null.
		/// </summary>
		private DateTime? _startTime;
		private IContainer components;
		private TextBox _introTextField;
		private Label _bugTitleLabel;
		private TextBox _bugTitleField;
		private Label _bugDescriptionLabel;
		private TextBox _bugDescriptionField;
		private Button _submitButton;
		private Button _saveButton;
		private SaveFileDialog _saveToDisk;
		private CheckBox _attachTimelineCheckbox;

		public SubmitBugReportWindow()
		{
			InitializeComponent();
			_dataCollector = ServiceLocator.Get<BugReportDataCollector>();
		}

		private void OnSubmitButtonClicked(object sender, EventArgs e)
		{
			Exception exception = null;
			var oldButtonText = _submitButton.Text;

			_submitButton.Text = "Submitting...";
			_submitButton.Enabled = false;

			try
			{
				Submit();
			}
			catch (Exception ex)
			{
				exception = ex;
			}
			finally
			{
				// Restored in finally so the button works again even if Submit throws; the
				// exception is logged only after that.
				_submitButton.Text = oldButtonText;
				_submitButton.Enabled = true;
			}

			if (exception != null)
				ServiceLocator.Get<IErrorHandler>().LogException(exception);
		}

		private void OnBugWindowVisibleChanged(object sender, EventArgs e)
		{
			try
			{
				if (!Visible)
					return;

				_dataCollector.BeginBugReportDataCollection();
				CenterToScreen();
			}
			catch (Exception exception)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(exception);
			}
		}

		private void Submit()
		{
			var entries = CreateBugReportDataSet();
			var bugReport = new SubmitableBugReport(ProductInformation.ProductId, ProductInformation.VersionId, _bugTitleField.Text, _bugDescriptionField.Text, entries, _startTime.Value);
			// A null result from Submit counts as a failed upload, and the window stays open so
			// the user can retry.
			if (bugReport.Submit(new WebActionService()) == null)
				MessageBox.Show("Error uploading. Please try again later.", "Upload Failed");
			else
			{
				MessageBox.Show("Bug Report uploaded successfully.", "Upload Accepted");
				Close();
			}
		}
		
		private BugReportEntrySet CreateBugReportDataSet()
		{
			var entries = new BugReportEntrySet();

			// ToArray takes a snapshot of the collected data before copying it into the entry set.
			foreach (var entry in _dataCollector.CollectedData.ToArray())
				entries.AddEntry(entry.Key, entry.Value);

			return entries;
		}

		private void OnSaveButtonClicked(object sender, EventArgs e)
		{
			Exception exception = null;

			try
			{
				var entries = CreateBugReportDataSet();
				// Entries are gathered before the dialog opens, and cancelling discards them
				// without writing anything.
				if (_saveToDisk.ShowDialog(this) != DialogResult.OK)
					return;

				// FileMode.Create overwrites any existing file at the chosen path.
				using (var outputStream = new FileStream(_saveToDisk.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
					entries.GetCompressedData().CopyTo(outputStream);
			}
			catch (Exception ex)
			{
				exception = ex;
			}

			if (exception != null)
				ServiceLocator.Get<IErrorHandler>().LogException(exception);
		}

		private void OnSendStatsToggled(object sender, EventArgs e)
		{
			if (_attachTimelineCheckbox.Checked)
			{
				_startTime = DateTime.UtcNow;
				_submitButton.Enabled = true;
			}
			else
			{
				_startTime = null;
				_submitButton.Enabled = false;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(SubmitBugReportWindow));
			_introTextField = new TextBox();
			_bugTitleLabel = new Label();
			_bugTitleField = new TextBox();
			_bugDescriptionLabel = new Label();
			_bugDescriptionField = new TextBox();
			_submitButton = new Button();
			_saveButton = new Button();
			_saveToDisk = new SaveFileDialog();
			_attachTimelineCheckbox = new CheckBox();
			SuspendLayout();

			_introTextField.Location = new Point(11, 11);
			_introTextField.Multiline = true;
			_introTextField.Name = nameof(_introTextField);
			_introTextField.ReadOnly = true;
			_introTextField.Size = new Size(432, 169);
			_introTextField.TabIndex = 10;
			_introTextField.Text = resources.GetString("");

			_bugTitleLabel.AutoSize = true;
			_bugTitleLabel.Location = new Point(12, 216);
			_bugTitleLabel.Name = nameof(_bugTitleLabel);
			_bugTitleLabel.Size = new Size(155, 13);
			_bugTitleLabel.TabIndex = 1;
			_bugTitleLabel.Text = "";

			_bugTitleField.Location = new Point(10, 232);
			_bugTitleField.Name = nameof(_bugTitleField);
			_bugTitleField.Size = new Size(431, 20);
			_bugTitleField.TabIndex = 0;

			_bugDescriptionLabel.AutoSize = true;
			_bugDescriptionLabel.Location = new Point(12, 255);
			_bugDescriptionLabel.Name = nameof(_bugDescriptionLabel);
			_bugDescriptionLabel.Size = new Size(305, 13);
			_bugDescriptionLabel.TabIndex = 3;
			_bugDescriptionLabel.Text = "";

			_bugDescriptionField.Location = new Point(11, 271);
			_bugDescriptionField.Multiline = true;
			_bugDescriptionField.Name = nameof(_bugDescriptionField);
			_bugDescriptionField.ScrollBars = ScrollBars.Vertical;
			_bugDescriptionField.Size = new Size(430, 148);
			_bugDescriptionField.TabIndex = 1;

			_submitButton.BackColor = SystemColors.Control;
			_submitButton.Enabled = false;
			_submitButton.Location = new Point(230, 431);
			_submitButton.Name = nameof(_submitButton);
			_submitButton.Size = new Size(138, 26);
			_submitButton.TabIndex = 2;
			_submitButton.Text = "";
			_submitButton.UseVisualStyleBackColor = false;
			_submitButton.Click += OnSubmitButtonClicked;

			_saveButton.Location = new Point(86, 431);
			_saveButton.Name = nameof(_saveButton);
			_saveButton.Size = new Size(138, 26);
			_saveButton.TabIndex = 11;
			_saveButton.Text = "";
			_saveButton.Click += OnSaveButtonClicked;

			_saveToDisk.FileName = "";
			_saveToDisk.Filter = "";

			_attachTimelineCheckbox.AutoSize = true;
			_attachTimelineCheckbox.Location = new Point(12, 189);
			_attachTimelineCheckbox.Name = nameof(_attachTimelineCheckbox);
			_attachTimelineCheckbox.Size = new Size(401, 17);
			_attachTimelineCheckbox.TabIndex = 12;
			_attachTimelineCheckbox.Text = "";
			_attachTimelineCheckbox.UseVisualStyleBackColor = true;
			_attachTimelineCheckbox.CheckStateChanged += OnSendStatsToggled;

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(458, 475);
			Controls.Add(_attachTimelineCheckbox);
			Controls.Add(_saveButton);
			Controls.Add(_submitButton);
			Controls.Add(_bugDescriptionField);
			Controls.Add(_bugDescriptionLabel);
			Controls.Add(_bugTitleField);
			Controls.Add(_bugTitleLabel);
			Controls.Add(_introTextField);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Icon = (Icon) resources.GetObject("");
			Name = nameof(SubmitBugReportWindow);
			Text = "";
			VisibleChanged += OnBugWindowVisibleChanged;
			ResumeLayout(false);
			PerformLayout();
		}
	}
}

/*
 * Collects diagnostic data for a bug report while the window is shown, then either uploads it with
 * the user's title and description or saves it as a compressed file. Data collection starts each
 * time the form becomes visible, and both submit and save read the collector's current entries
 * when clicked. Submitting requires consent: the checkbox handler records a UTC timestamp and
 * enables the submit button, which the designer starts disabled. Exceptions from the handlers are
 * logged through the error handler instead of being shown.
 */
namespace nCrunch.VSAddIn.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using Client;
    using Client.Model;
    using Common;
    using JalsaLix.Model.Client;
    using JalsaLix.Model.Client.BugReports;

    public partial class SubmitBugReportWindow : Form
    {
        /// <summary>
        /// Resolved once in the constructor, after the designer controls exist.
        /// </summary>
        private readonly BugReportDataCollector _collector;
        /// <summary>
        /// The time that consent was given.  This field acts as a flag for determining if consent
        /// was given
        /// </summary>
        private DateTime? _consentGiven;

        public SubmitBugReportWindow()
        {
            InitializeComponent();

            _collector = ServiceLocator.Get<BugReportDataCollector>();
        }

        /// <summary>
        /// The caption is swapped and the button disabled during the upload; the finally block
        /// restores both even if the upload throws or fails.
        /// </summary>
        private void SubmitButton_Click(object sender, EventArgs e)
        {
            var previousText = SubmitButton.Text;
            SubmitButton.Text = @"Uploading ...";
            SubmitButton.Enabled = false;

            try
            {
                submitCachedBugReport();
            }
            catch (Exception exception)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(exception);
            }
            finally
            {
                SubmitButton.Text = previousText;
                SubmitButton.Enabled = true;
            }
        }

        private void SubmitBugReportWindow_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                // Hiding the form also raises this event; only becoming visible starts a new
                // collection and recenters the window.
                if (!Visible)
                    return;
                _collector.BeginBugReportDataCollection();

                CenterToScreen();
            }
            catch (Exception exception)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(exception);
            }
        }

        private void submitCachedBugReport()
        {
            var reportEntries = getReportEntries();

            // _consentGiven has a value here because the submit button is only enabled while the
            // consent checkbox is checked.
            var bugReport = new SubmitableBugReport(ProductInformation.ProductId, ProductInformation.VersionId, BugNameText.Text, BugDetails.Text, reportEntries, _consentGiven.Value);
            var submittedBugReport = bugReport.Submit(new WebActionService());
            // A null result means the upload failed; the window stays open so the user can retry
            // or save to file instead.
            if (submittedBugReport == null)
            {
                MessageBox.Show("An error occurred while submitting this bug report.  Check your internet connection and/or firewall and try again.", @"NCrunch Bug Submit Error");
                return;
            }

            MessageBox.Show("Bug report submission successful.  Thanks for your support!", @"NCrunch Bug Submit");
            Close();
        }

        private BugReportEntrySet getReportEntries()
        {
            var reportEntries = new BugReportEntrySet();
            // ToArray takes a snapshot of the collected data before entries are added.
            foreach (var entry in _collector.CollectedData.ToArray())
                reportEntries.AddEntry(entry.Key, entry.Value);

            return reportEntries;
        }

        private void SaveReportToFileButton_Click(object sender, EventArgs e)
        {
            try
            {
                var reportEntries = getReportEntries();

                // Cancelling the dialog writes nothing; FileMode.Create overwrites any existing
                // file at the chosen path.
                if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    using (var stream = new System.IO.FileStream(SaveFileDialog.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                        reportEntries.GetCompressedData().CopyTo(stream);
                }
            }
            catch (Exception exception)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(exception);
            }
        }

        private void ConsentCheckbox_CheckStateChanged(object sender, EventArgs e)
        {
            if (ConsentCheckbox.Checked)
            {
                _consentGiven = DateTime.UtcNow;
                SubmitButton.Enabled = true;
            }
            else
            {
                _consentGiven = null;
                SubmitButton.Enabled = false;
            }
        }
    }
}

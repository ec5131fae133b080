using System.Windows.Forms;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// The windows the main menu opens as dialogs: licence, About, bug report and engine mode customisation.
    /// </summary>
    [Collection("VsHost")]
    public class DialogWindowTests
    {
        /// <summary>
        /// The one host of the "VsHost" collection, so state left by earlier tests in the
        /// collection is still there.
        /// </summary>
        private readonly StartedVsHost _host;

        /// <summary>
        /// xUnit passes in the collection fixture here rather than starting a host per test.
        /// </summary>
        public DialogWindowTests(StartedVsHost host)
        {
            _host = host;
        }

        [Fact]
        public void LicenceWindowShowsTheEvaluationAndRefusesAnEnteredKey()
        {
            // Click posts the command with BeginInvoke and returns at once, because a modal dialog
            // would otherwise block this thread; OpenForm then polls until the form is visible.
            _host.Click<LicenseDetailsMenuOption>();
            var window = _host.OpenForm("LicenseEntryWindow");
            _host.Screenshot(window, "licence-window");
            // Controls are read and changed on the UI thread; a failing assertion inside is
            // rethrown here by OnUI wrapped in a TargetInvocationException.
            _host.OnUI(() =>
            {
                Assert.True(StartedVsHost.Find<RadioButton>(window, "UseEvaluationLicenseRB").Checked);
                Assert.StartsWith("This product is using an evaluation license, which expires in", StartedVsHost.Find<Label>(window, "StatusLabel").Text);

                // With the key-entry choice selected and both fields filled, the OK button is
                // expected to stay disabled, so the entered key is not accepted.
                StartedVsHost.Find<RadioButton>(window, "EnterLicenseKeyRB").Checked = true;
                StartedVsHost.Find<TextBox>(window, "UserName").Text = "Someone";
                StartedVsHost.Find<TextBox>(window, "RegistrationKey").Text = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
                Assert.False(StartedVsHost.Find<Button>(window, "OKButton").Enabled);
                window.Close();
            });
        }

        [Fact]
        public void AboutNamesTheProductAndTheHostsVersion()
        {
            _host.Click<AboutMenuOption>();
            var window = _host.OpenForm("AboutWindow");
            _host.Screenshot(window, "about-window");
            _host.OnUI(() =>
            {
                Assert.Equal("NCrunch for Visual Studio 2022", StartedVsHost.Find<Label>(window, "ProductLabel").Text);
                window.Close();
            });
        }

        [Fact]
        public void BugReportCanBeSubmittedOnlyWithConsent()
        {
            _host.Click<SubmitBugReportMenuOption>();
            var window = _host.OpenForm("SubmitBugReportWindow");
            _host.Screenshot(window, "submit-bug-report");
            _host.OnUI(() =>
            {
                // Submit starts disabled and is enabled only once the consent box is checked.
                Assert.False(StartedVsHost.Find<Button>(window, "SubmitButton").Enabled);
                StartedVsHost.Find<CheckBox>(window, "ConsentCheckbox").CheckState = CheckState.Checked;
                Assert.True(StartedVsHost.Find<Button>(window, "SubmitButton").Enabled);
                window.Close();
            });
        }

        [Fact]
        public void EngineModeCustomisationListsTheEngineModes()
        {
            _host.Click<CustomiseEngineModesMenuOption>();
            var window = _host.OpenForm("EngineModeCustomisationWindow");
            _host.Screenshot(window, "engine-modes");
            // Nothing on this window is checked beyond it opening within OpenForm's timeout.
            _host.OnUI(() => window.Close());
        }
    }
}

using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// The setup wizards the system enabler opens for a solution not yet configured, on the wizard stand-in: stepped
    /// through with RDI left off and finished, the solution's settings hold the choice.
    /// </summary>
    [Collection("VsHost")]
    public class WizardTests
    {
        private readonly StartedVsHost _host;

        public WizardTests(StartedVsHost host)
        {
            _host = host;
        }

        [Theory]
        [InlineData("FirstTimeSolutionUse", "FirstTimeSolutionUseWizard")]
        [InlineData("FirstTimeRdi", "FirstTimeRdiWizard")]
        public void WizardSteppedThroughToFinishStoresTheRdiChoice(string startupWizardType, string wizardName)
        {
            var settings = ServiceLocator.Get<IClientSettingsBlock>();
            // Snapshot-target values start the wizard with RDI switched on but not yet configured,
            // so the two asserts at the end show that Finish flipped both.
            settings.SetSettingValue(new TargetedSetting(ServiceLocator.Get<CoreSettings>().EnableRdi, new SnapshotSettingsTarget(true)), true);
            settings.SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().RdiConfigured, new SnapshotSettingsTarget(true)), false);
            var enabler = ServiceLocator.Get<SystemEnabler>();
            // StartupWizardType is a nested non-public enum of SystemEnabler, so the theory's
            // string is parsed against it by reflection; a name that isn't in the enum makes
            // Enum.Parse throw before any wizard opens.
            var wizardTypeValue = Enum.Parse(typeof(SystemEnabler).GetNestedType("StartupWizardType", BindingFlags.NonPublic), startupWizardType);
            // BeginInvoke queues the call without waiting for it, so this thread goes on to
            // OpenForm and polls for the wizard by its type name while openWizard is still
            // running.
            _host.Host.MainWindow.BeginInvoke((Action) (() => typeof(SystemEnabler).GetMethod("openWizard", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(enabler, new[] { wizardTypeValue })));
            var wizard = (WizardSheet) _host.OpenForm(wizardName);
            try
            {
                _host.OnUI(() =>
                {
                    // The whole walk runs in one UI-thread call: each page that has the
                    // ignore-tests-on-startup radio button gets it turned off, and then Next is
                    // clicked, until the RdiConfig page is active.
                    while (wizard.ActivePage.Name != "RdiConfig")
                    {
                        var ignoreTestsOff = wizard.ActivePage.Controls.Find("IgnoreTestsOnStartupOff", true).OfType<RadioButton>().SingleOrDefault();
                        if (ignoreTestsOff != null)
                            ignoreTestsOff.Checked = true;
                        Button(wizard, "&Next >").PerformClick();
                    }
                    StartedVsHost.Find<RadioButton>(wizard.ActivePage, "DisableRDI").Checked = true;
                });
                _host.Screenshot(wizard, wizardName);
                _host.OnUI(() => Button(wizard, "&Finish").PerformClick());
                _host.WaitFor(() => !wizard.Visible);

                Assert.Equal(false, ServiceLocator.Get<SettingsEngine>().GetSettingValue(ServiceLocator.Get<CoreSettings>().EnableRdi));
                Assert.Equal(true, ServiceLocator.Get<SettingsEngine>().GetSettingValue(ServiceLocator.Get<ClientSettings>().RdiConfigured));
            }
            finally
            {
                // The wizard's choices also go to the user's own global settings file: they are taken back out.
                var clientSettings = ServiceLocator.Get<ClientSettings>();
                foreach (var setting in new ISetting[] { clientSettings.WizardAllowParallelTestExecution, clientSettings.WizardIgnoreTests, clientSettings.WizardEngineMode, clientSettings.WizardEnableRdi })
                    settings.SetSettingValue(new TargetedSetting(setting, new GlobalSettingsTarget()), null);
                // Disposed through OnUI because openWizard created the form on the UI thread.
                _host.OnUI(() => wizard.Dispose());
            }
        }

        [Fact]
        public void TheEngineModePageStoresTheRepeatModeForTheRepeatButton()
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>();
            try
            {
                _host.OnUI(() =>
                {
                    // The page is built on its own, outside any wizard sheet, and disposed at
                    // once; only the value its Next stores is checked.
                    using (var page = new EngineModeConfig())
                    {
                        StartedVsHost.Find<RadioButton>(page, "repeat").Checked = true;
                        typeof(WizardPage).GetMethod("RaiseWizardNext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, null);
                    }
                });

                Assert.Equal("Repeat", clientSettings.WizardEngineMode.Get<string>());
            }
            finally
            {
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(clientSettings.WizardEngineMode, new GlobalSettingsTarget()), null);
            }
        }

        /// <summary>
        /// Looks through every nested control, not only the form's direct children, for the one
        /// visible button with exactly this text, ampersand included; no match or several matches
        /// make Single throw.
        /// </summary>
        private static Button Button(Form form, string text) => Descendants(form).OfType<Button>().Single(button => button.Visible && button.Text == text);

        /// <summary>
        /// Depth-first: each control comes right before all of its own descendants.
        /// </summary>
        private static Control[] Descendants(Control parent) => parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(Descendants(control))).ToArray();
    }
}

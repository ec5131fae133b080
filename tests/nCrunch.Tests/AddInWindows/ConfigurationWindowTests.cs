using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using NCrunch.VsHost;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// The Configuration window: a whole-number setting (build priority, in the global settings it opens on) edited in its settings pane is
    /// what the settings engine then gives a project of the sample; text
    /// the setting's type can't take is refused by the inline editor.
    /// </summary>
    [Collection("VsHost")]
    public class ConfigurationWindowTests
    {
        private readonly StartedVsHost _host;

        public ConfigurationWindowTests(StartedVsHost host)
        {
            _host = host;
        }

        [Fact]
        public void AnEditedSettingTakesEffectAndAnInvalidValueIsRefused()
        {
            _host.Click<ComponentConfigWindowMenuOption>();
            ConfigurationWindow window = null;
            // Find returns null until the menu command has made the frame, so the wait covers both
            // the frame existing and its form being visible.
            _host.WaitFor(() => (window = StandInWindowFrame.Find<ConfigurationWindow>()) != null && window.FindForm().Visible);
            // Simplified mode (the default, kept in the user's global settings) hides the whole-number settings.
            _host.OnUI(() => StartedVsHost.Find<CheckBox>(window, "UseSimplifiedSettingsCheckBox").Checked = false);
            var settingsTree = StartedVsHost.Find<TreeGrid>(window, "SettingsTree");
            EditableBodyCell cell = null;
            // The cells come from TreeGrid's private paint list, and the wait covers the tree
            // refilling after simplified mode is turned off; only the first int-typed cell is
            // used.
            _host.WaitFor(() => (cell = ((IList<PaintableObject>) typeof(TreeGrid).GetField("_paintableObjects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(settingsTree))
                .OfType<EditableBodyCell>().FirstOrDefault(c => ((SettingRow) c.Context.Row).SettingValueType == typeof(int))) != null);
            var row = (SettingRow) cell.Context.Row;
            var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(row.Id);
            // The project is the first config tree row whose target is a component, so the values
            // compared are the ones that component resolves.
            var project = _host.OnUI(() => StartedVsHost.Find<TreeGrid>(window, "Tree").Rows.AllRows.OfType<ConfigTreeRow>().First(r => r.SettingsTarget is ComponentSettingsTarget).ComponentUniqueName);
            var valueBefore = ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting, project);

            // Calling OnEdit directly with null mounts the inline editor without a mouse click.
            _host.OnUI(() => typeof(EditableBodyCell).GetMethod("OnEdit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cell, new object[] { null }));
            var editor = _host.OnUI(() => settingsTree.GetMountedInlineEditor(row.Id));
            var confirm = editor.GetType().GetMethod("OnEditConfirmed", BindingFlags.NonPublic | BindingFlags.Instance);
            _host.OnUI(() =>
            {
                // "1O" ends in a letter O, so it isn't a whole number; the checks below see the
                // editor still mounted and the value unchanged.
                editor.MountableControl.Text = "1O";
                confirm.Invoke(editor, new object[] { null });
            });
            _host.Screenshot(window.FindForm(), "configuration-window");
            Assert.Same(editor, _host.OnUI(() => settingsTree.GetMountedInlineEditor(row.Id)));
            Assert.Equal(valueBefore, ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting, project));

            // Example: 5 before becomes 8, so the new value always differs from the old one.
            var newValue = (int) valueBefore + 3;
            _host.OnUI(() =>
            {
                editor.MountableControl.Text = newValue.ToString();
                confirm.Invoke(editor, new object[] { null });
            });
            Assert.Null(_host.OnUI(() => settingsTree.GetMountedInlineEditor(row.Id)));
            // The new value is polled rather than asserted at once, since it may reach the
            // settings engine after the confirm returns.
            _host.WaitFor(() => newValue.Equals(ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting, project)), 10);
            // The global settings file is the user's own: the value is taken back out of it.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, row.SettingsTargets[0]), null);
            // The simplified-mode flag unchecked above is cleared on the global target as well.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().UseSimplifiedSettingsWhereAvailable, new GlobalSettingsTarget()), null);
            // Hiding the form directly bypasses the frame's FormClosing handler and its close
            // notification to the window.
            _host.OnUI(() => window.FindForm().Hide());
        }
    }
}

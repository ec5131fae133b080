/*
 * Tool window split button that lists the engine modes from client settings and checks the current
 * one. The list ends with a separator and a Customize item that opens the customisation dialog.
 * The modes are loaded and the items built when the toolbar is created, and again on each
 * EngineModeSwitchedInUIEvent or EngineModesChangedEvent. Choosing an item passes it to
 * SelectEngineMode under ErrorHandler.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.VSAddIn.UI.EngineModeCustomisation;
using NCrunch.VSAddIn.UI.Win32;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public partial class EngineModesDropDownMenuOption : ToolWindowMenuOption
    {
        ToolStripSplitButton _engineModesDropDown;
        /// <summary>
        /// Snapshot of the settings' modes; it stays null until the first load and keeps its last
        /// value if a later load fails.
        /// </summary>
        EngineMode[] _engineModes;
        EngineModeId _currentEngineMode;
        readonly ToolStripMenuItem _customizeOption;

        public EngineModesDropDownMenuOption()
        {
            // Created once and added again after each rebuild clears the dropdown.
            _customizeOption = new ToolStripMenuItem { Text = "Customize..." };
            _customizeOption.Click += CustomizeMode;
        }

        public override void ToolWindowMenuCreated()
        {
            // Both events reload the modes from settings and rebuild the dropdown items, so they
            // run on the UI thread.
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(RestoreEngineMode, EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<EngineModesChangedEvent>(RestoreEngineMode, EventSubscriptionThread.UIThread);

            _engineModesDropDown = new ToolStripSplitButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex())) { Width = _menuOptions.ToolWindowOptionSize, ToolTipText = "Select engine mode"};
            _engineModesDropDown.DropDownItemClicked += RestoreEngineMode;

            // Loading must come before UpdateEngineModes, which reads _engineModes and
            // _currentEngineMode.
            RestoreEngineMode();
            UpdateEngineModes();

            // Clicking the main part of the split button opens the same dropdown as the arrow.
            _engineModesDropDown.Click += DropDownMenu;
            _engineModesDropDown.MouseUp += ToolWindowOnMouseUp;
            _toolMenuItem = _engineModesDropDown;
        }

        void RestoreEngineMode()
        {
            var settings = ServiceLocator.Get<IClientSettingsBlock>();
            try
            {
                _engineModes = settings.EngineModes.Select(d => d).ToArray();
                _currentEngineMode = settings.CurrentMode.Id;
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<ILogger>().LogLine($@"Engine mode setting is corrupted: {ex}
Engine Modes Object: {settings?.EngineModes}
CurrentMode: {settings?.CurrentMode}");

                // Falls back to the last loaded modes, or to an empty array on a first failed
                // load, and to the machine-scoped "Default" mode; with an empty array the dropdown
                // shows only the separator and Customize.
                _engineModes = _engineModes ?? new EngineMode[0];
                _currentEngineMode = new EngineModeId("Default", EngineModeScope.Machine);
            }
        }

        void UpdateEngineModes()
        {
            // Cleared first so that repeated events rebuild the list instead of appending
            // duplicates.
            _engineModesDropDown.DropDownItems.Clear();
            
            foreach (var mode in _engineModes ?? new EngineMode[0])
            {
                var modeOption = new ToolStripMenuItem();
                modeOption.Click += OnEngineModeSelected;
                modeOption.Text = mode.Id.Name;
                // Checked only when both name and scope match, so a mode with the current name but
                // another scope stays unchecked.
                modeOption.Checked = _currentEngineMode.Name == mode.Id.Name && _currentEngineMode.Scope == mode.Id.Scope;
                // Tag carries the mode id along with the item that SelectEngineMode receives.
                modeOption.Tag = mode.Id;

                _engineModesDropDown.DropDownItems.Add(modeOption);
            }

            _engineModesDropDown.DropDownItems.Add(new ToolStripSeparator());
            _engineModesDropDown.DropDownItems.Add(_customizeOption);
        }

        void CustomizeMode(object d, EventArgs e)
        {
            var customizeModeWindow = new EngineModeCustomisationWindow();
            // Shown modally, owned by the main window handle from IAutomationIntegrator.
            customizeModeWindow.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()));
        }

        void OnEngineModeSelected(object d, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SelectEngineMode(d));
        }

        void RestoreEngineMode(EngineModeSwitchedInUIEvent d)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                RestoreEngineMode();
                UpdateEngineModes();
            });
        }

        void RestoreEngineMode(EngineModesChangedEvent d)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                RestoreEngineMode();
                UpdateEngineModes();
            });
        }

        void DropDownMenu(object d, EventArgs e)
        {
            _engineModesDropDown.ShowDropDown();
        }

        /// <summary>
        /// Wired to DropDownItemClicked; passes the clicked item to SelectEngineMode.
        /// </summary>
        void RestoreEngineMode(object d, ToolStripItemClickedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SelectEngineMode(e.ClickedItem));
        }

        protected override string GetOptionText()
        {
            return "Select engine mode";
        }

        protected override int GetOptionImageIndex()
        {
            return 22;
        }

        /// <summary>
        /// Empty because modes are chosen through the dropdown items.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
        }
    }
}

/*
 * Builds a split-button drop-down in the tests window toolbar that lists engine modes, checks the
 * current one and ends with a separator and a customise entry. On menu creation it subscribes to
 * mode-switched, modes-changed and colour-changed events on the UI thread, reads the modes and
 * current mode from the client settings block, then fills the menu. Clicking a mode publishes an
 * EngineModeSwitchedInUIEvent instead of changing state directly; the check mark moves when that
 * event reaches engineModeSwitched, which rebinds the list. The button image is the shared toolbar
 * image recoloured to the configured engine mode colour and cached until that colour changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.EngineModeCustomisation;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Data Presentation,Workflow
    /// Description:Allows users to select an "engine mode" - a context that massages the test run in some way.
    /// Targets:Tests Window
    /// </summary>
    public class EngineModesDropDownMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Assigned only in ToolWindowMenuCreated, which also stores it as _toolMenuItem for the
        /// base class.
        /// </summary>
        private ToolStripSplitButton _engineModesDropDown;
        /// <summary>
        /// The list shown in the menu: an array built from settings, or the array carried by an
        /// EngineModesChangedEvent. A null value is bound as an empty list.
        /// </summary>
        private EngineMode[]? _engineModes;
        /// <summary>
        /// Identity of the mode drawn as checked; it is compared by both name and scope.
        /// </summary>
        private EngineModeId _currentEngineMode;
        /// <summary>
        /// Created once and re-added at the end of the list on every rebind, so it keeps its single
        /// click handler.
        /// </summary>
        private readonly ToolStripMenuItem _customiseMenu;
        /// <summary>
        /// Colour the cached image was tinted with; together with _toolMenuImage it decides whether
        /// a new tint is needed.
        /// </summary>
        private LightweightColor _currentColor;
        /// <summary>
        /// Cached tinted image; setting it to null forces the next getToolMenuImage call to rebuild
        /// it.
        /// </summary>
        private Bitmap? _toolMenuImage;

        public EngineModesDropDownMenuOption()
        {
            _customiseMenu = new ToolStripMenuItem
            {
                Text = "Customise Engine Modes",
            };
            _customiseMenu.Click += customiseMenuOnClick;
        }

        public override void ToolWindowMenuCreated()
        {
            // All three handlers run on the UI thread because each of them modifies the WinForms
            // items.
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(engineModeSwitched, EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<EngineModesChangedEvent>(engineModesChanged, EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<UIColorsChangedEvent>(colorsChangedEvent, EventSubscriptionThread.UIThread);

            _engineModesDropDown = new ToolStripSplitButton(getToolMenuImage())
            {
                Width = _menuOptions.ToolWindowOptionSize,
                ToolTipText = "Engine Modes"
            };

            _engineModesDropDown.DropDownItemClicked += engineModesDropDownOnDropDownItemClicked;

            // Modes must be loaded before binding, otherwise the first bind shows only the
            // separator and the customise entry.
            getCurrentEngineModes();
            bindToEngineModes();

            // Clicking the main part of the split button also opens the list, so both halves of
            // the button behave the same.
            _engineModesDropDown.Click += (_, _) =>
            {
                _engineModesDropDown.ShowDropDown();
            };

            _engineModesDropDown.MouseUp += ToolWindowOnMouseUp;

            _toolMenuItem = _engineModesDropDown;
        }

        private void colorsChangedEvent(UIColorsChangedEvent obj)
        {
            // Dropping the cache forces a rebuild even when the engine mode colour setting is
            // unchanged, so the base image is fetched again.
            _toolMenuImage = null;
            RefreshMenuItemVisibleState();
        }

        private Image getToolMenuImage()
        {
            // The colour is read on every call; the cache is reused only when an image exists and
            // this colour equals the one it was built with.
            var currentColor = Core.Settings.SettingExtensions.Get(ServiceLocator.Get<ClientSettings>().EngineModeColor);

            if (_toolMenuImage != null && _currentColor == currentColor)
                return _toolMenuImage;

            var orgBitmap = _menuOptions.GetToolMenuImage(GetOptionImageIndex());
            // new Bitmap copies the base image, so the recolour works on that copy and not on the
            // image returned by _menuOptions.
            _toolMenuImage = new Bitmap(orgBitmap).ShiftColorTo( currentColor );
            _currentColor = currentColor;
            return _toolMenuImage;
        }

        private void getCurrentEngineModes()
        {
            var clientSettingsBlock = ServiceLocator.Get<IClientSettingsBlock>();

            try
            {
                // Materialised into an array so the menu keeps its own list, which only a later
                // EngineModesChangedEvent replaces.
                _engineModes = clientSettingsBlock
                    .EngineModes
                    .Select(e => e.Clone())
                    .ToArray();
                _currentEngineMode = clientSettingsBlock.CurrentMode.Id;
            }
            catch (Exception ex)
            {
                // On failure the settings values are logged, any earlier list is kept (or an empty
                // one is used), and the current mode becomes a UI-scoped placeholder id so the
                // menu can still bind.
                Logger.LogLine($"Getting engine modes failed: {ex}, EngineModes: {clientSettingsBlock?.EngineModes}, CurrentMode: {clientSettingsBlock?.CurrentMode}");
                _engineModes = _engineModes ?? new EngineMode[]
                               {
                               };
                _currentEngineMode = new EngineModeId("Not intialised yet", EngineModeScope.UI);
            }
        }

        private void engineModesChanged( EngineModesChangedEvent engineModesChangedEvent )
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // The event's array is used as given; the current mode changes only when the event
                // carries one, otherwise the previous selection keeps its check mark.
                _engineModes = engineModesChangedEvent.EngineModes;
                if (engineModesChangedEvent.CurrentEngineMode?.Id is not null)
                    _currentEngineMode = engineModesChangedEvent.CurrentEngineMode.Id;
                // The items are rebuilt first, then the image is refreshed in case the colour
                // setting changed as well.
                bindToEngineModes();
                RefreshMenuItemVisibleState();
            });
        }

        private void bindToEngineModes()
        {
            // Every bind clears and recreates all the items, so the handlers attached below are
            // discarded along with the old items.
            _engineModesDropDown.DropDownItems.Clear();

            var loopEngineModes = _engineModes ?? new EngineMode[]
                                                  {
                                                  };
            foreach (var engineMode in loopEngineModes)
            {
                var toolStripMenuItem = new ToolStripMenuItem();
                toolStripMenuItem.Click += itemOnClick;
                toolStripMenuItem.Text = engineMode.Id.Name;
                // An item is checked only when both name and scope match, so two modes that share
                // a name but differ in scope are not both checked.
                toolStripMenuItem.Checked = _currentEngineMode.Name == engineMode.Id.Name &&
                    _currentEngineMode.Scope == engineMode.Id.Scope;
                // itemOnClick publishes this id, and the drop-down handler tests for it to avoid
                // publishing a second time.
                toolStripMenuItem.Tag = engineMode.Id;
                _engineModesDropDown.DropDownItems.Add(toolStripMenuItem);
            }
            _engineModesDropDown.DropDownItems.Add(new ToolStripSeparator());
            _engineModesDropDown.DropDownItems.Add(_customiseMenu);
        }

        private void customiseMenuOnClick(object sender, EventArgs e)
        {
            // Opens the customisation window as a dialog; any resulting list change arrives later
            // through engineModesChanged.
            new EngineModeCustomisationWindow().ShowDialogInFront();
        }

        private void itemOnClick(object sender, EventArgs e)
        {
            // Publishes a switch request rather than setting _currentEngineMode; the state changes
            // when engineModeSwitched receives the event.
            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (((ToolStripMenuItem)sender).Tag is EngineModeId engineModeId)
                    EventRouter.Publish(new EngineModeSwitchedInUIEvent(engineModeId));
            });
        }

        private void engineModeSwitched( EngineModeSwitchedInUIEvent engineModeSwitchedEvent )
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // GetValueOrDefault means an event without an id sets the default EngineModeId as
                // current.
                _currentEngineMode = engineModeSwitchedEvent.EngineModeId.GetValueOrDefault();
                bindToEngineModes();
                RefreshMenuItemVisibleState();
            });
        }

        private void engineModesDropDownOnDropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // The clicked item is matched by its display text. The separator and the customise
                // entry match no mode, so nothing is published for them. If names repeat, the last
                // match wins. Items tagged with an EngineModeId publish from their own click handler.
                var engineModeName = e.ClickedItem.Text;
                EngineModeId? engineMode = null;
                foreach (var eMode in _engineModes)
                {
                    if (eMode.Id.Name.Equals(engineModeName))
                    {
                        engineMode = eMode.Id;
                    }
                }
                if (engineMode.HasValue && e.ClickedItem.Tag is not EngineModeId)
                {
                    EventRouter.Publish(new EngineModeSwitchedInUIEvent(engineMode));
                }
            });
        }

        protected override string GetOptionText()
        {
            return "Engine Modes";
        }

        protected override int GetOptionImageIndex()
        {
            // Index into the shared toolbar image list; getToolMenuImage also uses it to pick the
            // base image it tints.
            return 22;
        }

        /// <summary>
        /// Empty because mode choice is handled by the drop-down item handlers.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
        }

        public override void RefreshMenuItemVisibleState()
        {
            // Called after mode, list or colour changes; it reassigns the image, which may have
            // been rebuilt, and repaints the item.
            _toolMenuItem.Image = getToolMenuImage();
            _toolMenuItem.Invalidate();
        }

        /// <summary>
        /// Intentionally empty; no follow-up runs after the option is selected.
        /// </summary>
        protected override void TriggerAfterToolMenuOptionSelected()
        {
        }
    }
}

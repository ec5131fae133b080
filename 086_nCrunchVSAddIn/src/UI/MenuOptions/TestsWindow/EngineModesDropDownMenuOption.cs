/*
 * Tests-window split button that lists the configured engine modes, checks the active one, and
 * switches mode when an entry is clicked. Creating the menu subscribes to three events on the UI
 * thread, builds the button with a color-tinted icon, loads the modes from client settings and
 * fills the drop-down. When the mode list changes, the items are reloaded and rebuilt. A mode
 * switch only re-checks the existing items. A color change clears the icon cache and draws the
 * icon again. A separator and the customise entry always end the list.
 */
using System.Windows.Forms;
using System.Linq;
using System.Drawing;
using System;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.EngineModeCustomisation;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using NCrunch.VSAddIn.UI.Win32;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;

public class EngineModesDropDownMenuOption : TestsWindowMenuOption
{
    private ToolStripSplitButton _splitButton;
    private EngineMode[] _engineModes;
    private EngineModeId _activeEngineMode;
    /// <summary>
    /// Created once and added again at the end of the list on every rebuild, so the same item
    /// instance is reused each time.
    /// </summary>
    private readonly ToolStripMenuItem _customiseEngineModesMenueItem;
    /// <summary>
    /// Color the cached icon was tinted with; it is compared with the current setting to decide
    /// whether the cache can be reused.
    /// </summary>
    private LightweightColor _colorForToolStripIcons;
    /// <summary>
    /// Tinted icon, kept until the color setting differs or a UI colors event clears it.
    /// </summary>
    private Bitmap _toolStripIconCache;

    public EngineModesDropDownMenuOption()
    {
        _customiseEngineModesMenueItem = new ToolStripMenuItem
        {
            Text = STR.CustomiseEngineModesMenuOption
        };
        // Opens the customisation window modally, owned by the main window handle from the
        // automation integrator.
        _customiseEngineModesMenueItem.Click += (_, _) =>
            {
                var window = new EngineModeCustomisationWindow();
                window.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()));
            };
    }

    public override void ToolWindowMenuCreated()
    {
        // Each of the three handlers changes tool strip items or their images, and each is
        // subscribed to run on the UI thread.
        EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(UpdateActiveToolStripItems, EventSubscriptionThread.UIThread);
        EventRouter.SubscribeTo<EngineModesChangedEvent>(OnEngineModesChanged, EventSubscriptionThread.UIThread);
        EventRouter.SubscribeTo<UIColorsChangedEvent>(ResetToolStripIconsColorCache, EventSubscriptionThread.UIThread);

        _splitButton = new ToolStripSplitButton(ConstructToolStripIcon())
        {
            Width = _menuOptions.ToolWindowOptionSize,
            ToolTipText = STR.EngineModeDropDown
        };
        // Clicking an item in the drop-down reaches the selection handler through the
        // ToolStripItemClickedEventArgs overload below.
        _splitButton.DropDownItemClicked += OnEngineModeSelectedFromDropDownList;
        // Must come before rendering, because rendering reads _engineModes and _activeEngineMode.
        LoadEngineModes();
        RenderEngineModesInCurrentStateAndShowMenu();
        // A click on the main part of the button opens the drop-down, just as the arrow does.
        _splitButton.Click += (d, e) => _splitButton.ShowDropDown();
        _splitButton.MouseUp += ToolWindowOnMouseUp;
        // The split button becomes this option's tool menu item, which RefreshMenuItemVisibleState
        // later gives a new image.
        _toolMenuItem = _splitButton;
    }

    private void ResetToolStripIconsColorCache(UIColorsChangedEvent d)
    {
        // Clearing the cache makes ConstructToolStripIcon tint the icon again even when the color
        // setting is unchanged.
        _toolStripIconCache = null;
        RefreshMenuItemVisibleState();
    }

    private Image ConstructToolStripIcon()
    {
        // Read on every call; the cache is returned only when it exists and was built for this
        // same color.
        var currentColor = ServiceLocator.Get<ClientSettings>().EngineModeColor.Get();

        if (_toolStripIconCache != null)
            if (_colorForToolStripIcons == currentColor)
                return _toolStripIconCache;            

        // Copies image 22 into a new Bitmap, shifts it to the setting's color, and records that
        // color for the next comparison.
        _toolStripIconCache = new Bitmap(_menuOptions.GetToolMenuImage(GetOptionImageIndex())).ShiftColorTo(currentColor);
        _colorForToolStripIcons = currentColor;

        return _toolStripIconCache;
    }

    private void LoadEngineModes()
    {
        var clientSettings = ServiceLocator.Get<IClientSettingsBlock>();
        try
        {
            // Select(m => m).ToArray() takes a snapshot array, so later changes to the settings
            // collection do not affect the items until the next reload.
            _engineModes = clientSettings.EngineModes.Select(m => m).ToArray();
            _activeEngineMode = clientSettings.CurrentMode.Id;
        }
        catch (Exception ex)
        {
            // The null-conditional reads let the log line be written even if clientSettings itself
            // is null.
            Logger.LogLine($"Unable to load engine mode. Exception={ex}, ClientSettings={clientSettings?.EngineModes}, CurrentMode={clientSettings?.CurrentMode}");
            // Keeps any modes loaded earlier, and otherwise uses an empty array, so rendering
            // still produces the separator and the customise entry.
            _engineModes = _engineModes ?? Array.Empty<EngineMode>();
            // Falls back to a Global mode named Default as the active mode. It is checked only if
            // a loaded mode has both that name and that scope.
            _activeEngineMode = new EngineModeId("Default", EngineModeScope.Global);
        }
    }

    private void OnEngineModesChanged(EngineModesChangedEvent d)
    {
        ErrorHandler.DoWithErrorHandling(() =>
        {
            // Reloads first and then rebuilds, so the new items reflect both the new list and the
            // newly read active mode.
            LoadEngineModes();
            RenderEngineModesInCurrentStateAndShowMenu();
        }, null);
    }

    private void RenderEngineModesInCurrentStateAndShowMenu()
    {
        // Removes every item, including the customise entry, which is added back at the end below.
        _splitButton.DropDownItems.Clear();
        var items = _engineModes ?? Array.Empty<EngineMode>();
        foreach (var engineMode in items)
        {
            var item = new ToolStripMenuItem {Text = engineMode.Id.Name};
            item.Click += OnEngineModeSelectedFromDropDownList;
            // Checked only when both name and scope match. For example, with Default/Global
            // active, a mode named Default in any other scope stays unchecked.
            item.Checked = _activeEngineMode.Name == engineMode.Id.Name && _activeEngineMode.Scope == engineMode.Id.Scope;
            // The id stored in Tag is what the click handler passes to EngineModeSwitcher and what
            // UpdateActiveToolStripItems compares against.
            item.Tag = engineMode.Id;
            _splitButton.DropDownItems.Add(item);
        }

        // Appended after the modes even when the list is empty.
        _splitButton.DropDownItems.Add(new ToolStripSeparator());
        _splitButton.DropDownItems.Add(_customiseEngineModesMenueItem);
    }

    private void OnEngineModeSelectedFromDropDownList(object d, EventArgs e)
    {
        // Passes the clicked item's Tag id to EngineModeSwitcher. Check marks are not changed
        // here; they change in UpdateActiveToolStripItems.
        ErrorHandler.DoWithErrorHandling(() => EngineModeSwitcher.SetEngineMode((EngineModeId)((ToolStripItem)d).Tag), null);
    }

    private void UpdateActiveToolStripItems(EngineModeSwitchedInUIEvent d)
    {
        ErrorHandler.DoWithErrorHandling(() =>
            {
                // Stores the switched-to id, so a later full rebuild checks the same mode.
                _activeEngineMode = d.EngineModeId.GetValueOrDefault();
                foreach (ToolStripItem dropDownItem in _splitButton.DropDownItems)
                    if (dropDownItem is ToolStripMenuItem item)
                    {
                        var id = item.Tag as EngineModeId;
                        // The customise entry has no EngineModeId tag, so it is never checked.
                        // This uses _activeEngineMode, taken from the switch event above.
                        item.Checked = id != null && id.Name == _activeEngineMode.Name && id.Scope == _activeEngineMode.Scope;
                    }
            }, null
        );
    }

    /// <summary>
    /// Handler for the split button's DropDownItemClicked: passes e.ClickedItem as the sender to
    /// the EventArgs overload above.
    /// </summary>
    private void OnEngineModeSelectedFromDropDownList(object d, ToolStripItemClickedEventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(() => OnEngineModeSelectedFromDropDownList(e.ClickedItem, EventArgs.Empty), null);
    }

    protected override string GetOptionText()
    {
        return STR.EngineModeDropDown;
    }

    protected override int GetOptionImageIndex()
    {
        return 22;
    }

    /// <summary>
    /// Empty: switching modes happens through the drop-down item handlers.
    /// </summary>
    protected override void OptionSelected(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// For this option, a refresh only sets the icon for the current color and repaints the item.
    /// </summary>
    public override void RefreshMenuItemVisibleState()
    {
        _toolMenuItem.Image = ConstructToolStripIcon();
        _toolMenuItem.Invalidate();
    }

    /// <summary>
    /// Overridden empty, so nothing runs after a selection from this option.
    /// </summary>
    protected override void TriggerAfterToolMenuOptionSelected()
    {
    }
}

/*
 * Builds the tests window toolstrip from a fixed, ordered list of ToolWindowMenuOption objects and
 * keeps it in step with settings, theme and selection. CreateMenuOptions fills the list and passes
 * it backwards to each option. Each option then builds its own item and inserts it at index 0 of
 * the strip. ApplySettings then shows every option, hides those marked false in client settings,
 * and collapses runs of adjacent separators. Each option holds a reference back to this owner for
 * images and button size. Options must receive OnToolWindowMenuCreated before any member that
 * touches their item is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public partial class TestWindowMenuOptions
    {
        private readonly ToolStrip _toolStrip;
        private readonly TestsWindow _testsWindow;
        /// <summary>
        /// Options in strip display order, separators included; rebuilt by CreateMenuOptions.
        /// </summary>
        private readonly IList<ToolWindowMenuOption> _toolWindowMenuOptions;
        /// <summary>
        /// Null until CreateMenuOptions runs, which the search text accessors and EnterSearch guard
        /// against.
        /// </summary>
        private SearchMenuOption _searchMenuOption;
        /// <summary>
        /// Light and dark lists share one index layout; GetToolMenuImage picks a list by background
        /// darkness.
        /// </summary>
        private readonly ImageList _toolMenuImages;
        private readonly ImageList _toolMenuImagesDark;
        private readonly IUIScaling _scalingService;

        /// <summary>
        /// Only wires the right-click handler; no options or items exist until CreateMenuOptions is
        /// called.
        /// </summary>
        public TestWindowMenuOptions(ToolStrip toolStrip, TestsWindow testsWindow, ImageList toolMenuImageList, ImageList toolMenuImageListDark)
        {
            _scalingService = ServiceLocator.Get<IUIScaling>();
            _toolMenuImagesDark = toolMenuImageListDark;
            _toolMenuImages = toolMenuImageList;
            _toolWindowMenuOptions = new List<ToolWindowMenuOption>();
            _toolStrip = toolStrip;
            _testsWindow = testsWindow;
            toolStrip.MouseUp += MouseUpEventWasInvoked;
        }

        /// <summary>
        /// Side length in pixels used for both height and width of each button built by the base
        /// ToolWindowMenuCreated.
        /// </summary>
        public int ToolWindowOptionSize
        {
            get
            {
                // The multiply comes before the cast, so factors 1.0, 1.5 and 2.0 give 21, 31 and
                // 42 pixels.
                return (int)(_scalingService.GetScalingFactor(_testsWindow) * 21);
            }
        }

        /// <summary>
        /// Read through the service locator on every access, so it always reflects the
        /// coordinator's current colour.
        /// </summary>
        public LightweightColor BackColor => ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor;
        public LightweightColor ForeColor => ServiceLocator.Get<ColorCoordinator>().CurrentForegroundColor;

        public String SearchMenuOptionText
        {
            get
            {
                if (_searchMenuOption == null)
                    return null;

                return _searchMenuOption.Text;
            }

            set
            {
                if (_searchMenuOption != null)
                    _searchMenuOption.Text = value;
            }
        }

        public bool SearchMenuOptionHasFocus
        {
            get { return _searchMenuOption.Focused; }
        }

        public void EnterSearch(char characterToSearchFor)
        {
            if (_searchMenuOption != null)
                _searchMenuOption.EnterSearch(characterToSearchFor);
        }

        /// <summary>
        /// Rebuilds the option list, creates and inserts every item, then applies visibility
        /// settings.
        /// </summary>
        public void CreateMenuOptions()
        {
            _toolWindowMenuOptions.Clear();
            _toolWindowMenuOptions.Add(new RunSelectedTestsMenuOption());
            _toolWindowMenuOptions.Add(new DebugSelectedTestsMenuOption());
            _toolWindowMenuOptions.Add(new RunAllTestsMenuOption());
            _toolWindowMenuOptions.Add(new RunVisibleTestsMenuOption());
            _toolWindowMenuOptions.Add(new StopPendingTestsMenuOption());
            _toolWindowMenuOptions.Add(new ResetMenuOption());
            _toolWindowMenuOptions.Add(new EngineModesDropDownMenuOption());
            _toolWindowMenuOptions.Add(new SeparatorMenuOption());
            _toolWindowMenuOptions.Add(new IgnoreTestMenuOption());
            _toolWindowMenuOptions.Add(new PinTestsMenuOption());
            _toolWindowMenuOptions.Add(new UnpinAllTestsMenuOption());
            _toolWindowMenuOptions.Add(new SeparatorMenuOption());
            _toolWindowMenuOptions.Add(new HideSelectedWarningsMenuOption());
            _toolWindowMenuOptions.Add(new ShowAllWarningsMenuOption());
            _toolWindowMenuOptions.Add(new SeparatorMenuOption());
            _toolWindowMenuOptions.Add(new VerticalSplitMenuOption());
            _toolWindowMenuOptions.Add(new CollapseAllMenuOption());
            _toolWindowMenuOptions.Add(new SeparatorMenuOption());
            _toolWindowMenuOptions.Add(new ShowPassingTestsMenuOption());
            _toolWindowMenuOptions.Add(new ShowFailingTestsMenuOption());
            _toolWindowMenuOptions.Add(new ShowUnexecutedTestsMenuOption());
            _toolWindowMenuOptions.Add(new ShowIgnoredTestsMenuOption());
            _toolWindowMenuOptions.Add(new SeparatorMenuOption());
            _toolWindowMenuOptions.Add(new ExportToTextMenuOption());
            _toolWindowMenuOptions.Add(new ExportToCsvMenuOption());
            _toolWindowMenuOptions.Add(new ExportToXMLFileMenuOption());
            _toolWindowMenuOptions.Add(new ExportToNUnitFileMenuOption());
            _toolWindowMenuOptions.Add(new ExportFullHtmlReportMenuOption());
            _toolWindowMenuOptions.Add(new CombinedExportToolWindowPlaceHolderMenuOption());
            _toolWindowMenuOptions.Add(new SeparatorMenuOption());
            _toolWindowMenuOptions.Add(new GroupByDropDownMenuOption());
            _toolWindowMenuOptions.Add(new SeparatorMenuOption());

            // Kept in a field so the search text, focus and EnterSearch members can reach it.
            _searchMenuOption = new SearchMenuOption();
            _toolWindowMenuOptions.Add(_searchMenuOption);
            _toolWindowMenuOptions.Add(new SeparatorMenuOption());

            _toolWindowMenuOptions.Add(new CustomizeToolStripMenuOption());

            // Each option inserts its item at index 0. Walking the list backwards puts
            // CustomizeToolStripMenuOption in first and RunSelectedTestsMenuOption in last, so the
            // strip ends up in list order. The list itself is not reordered.
            _toolWindowMenuOptions.Reverse().Do(ToolWindowMenuCreated);

            // Must come after item creation, since applying settings sets each item's Visible
            // property.
            ApplySettings();
        }

        /// <summary>
        /// Run through ErrorHandler.DoWithErrorHandling, like the other UI entry points here.
        /// </summary>
        public void ApplySettings()
        {
            ErrorHandler.DoWithErrorHandling(() => ApplySettingInternal());
        }

        /// <summary>
        /// Lets each option re-pick its image and tooltip, so images follow the current background
        /// colour.
        /// </summary>
        public void RefreshMenuItemVisibleState()
        {
            foreach (var menu in _toolWindowMenuOptions)
            {
                menu.RefreshMenuItemVisibleState();
            }
        }

        /// <summary>
        /// Called both for right-clicks on the strip and from ShowVisibilePopupAtButtonLocation,
        /// always with a screen point.
        /// </summary>
        public void ShowVisiblePopup(System.Drawing.Point popupLocation)
        {
            ErrorHandler.DoWithErrorHandling(() => OnShowVisibleMenuPopup(popupLocation));
        }

        private void OptionGainedFocus(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => ToolWindowMenuOptionChanged(sender));
        }

        /// <summary>
        /// Writes the value through the client settings block, targeting a SnapshotSettingsTarget
        /// constructed with false.
        /// </summary>
        protected void SetUserSetting(ISetting setting, object value)
        {
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(
                    setting,
                    new SnapshotSettingsTarget(false)
                ),
                value
            );
        }

        /// <summary>
        /// Collapses consecutive visible separators so only the last of each run stays shown. The
        /// visible array is captured once before any hiding. For visible options [A, S1, S2, S3,
        /// B], i=2 hides S1 and i=3 hides S2, leaving A, S3, B. Separators at the start or end of
        /// the strip are left alone.
        /// </summary>
        private void ValidateMenuOptionVisibility()
        {
            ResetSeparatorVisibility();
            ToolWindowMenuOption[] menuOptions = GetVisibleToolWindowMenuOptions();
            // With zero or one visible option there is no pair to compare.
            if (menuOptions.Length <= 1)
            {
                return;
            }

            for (int i = 1; i < menuOptions.Length; i++)
            {
                var option = menuOptions[i];
                var previousOption = menuOptions[Math.Max(i - 1, 0)];
                if (option is SeparatorMenuOption && previousOption is SeparatorMenuOption)
                {
                    option.MakeVisible();
                    previousOption.Hide();
                }
            }
        }

        private ToolWindowMenuOption[] GetVisibleToolWindowMenuOptions()
        {
            return
                _toolWindowMenuOptions.Where(t => t.IsVisible).ToArray();
        }

        /// <summary>
        /// Every separator is shown again, regardless of settings, so collapsing starts from
        /// scratch on each pass.
        /// </summary>
        private void ResetSeparatorVisibility()
        {
            _toolWindowMenuOptions.Where(t => t is SeparatorMenuOption).Do(t => t.MakeVisible());
        }

        /// <summary>
        /// Starts from all visible, then hides options whose class name maps to false in
        /// TestsWindowMenuVisibility. Keys are matched against the exact class name, such as
        /// "VerticalSplitMenuOption". A key with no matching option is ignored.
        /// </summary>
        private void ApplySettingInternal()
        {
            _toolWindowMenuOptions.Do(toolMenu => toolMenu.MakeVisible());

            var visibilitySettings = ServiceLocator.Get<ClientSettings>().TestsWindowMenuVisibility.Get();
            foreach (var setting in visibilitySettings.Where(e => e.Value == false))
            {
                var toolMenu = _toolWindowMenuOptions.SingleOrDefault(m => m.GetType().Name == setting.Key);
                toolMenu?.Hide();
            }

            ValidateMenuOptionVisibility();
        }


        /// <summary>
        /// Sent to every option; the base OnNodeSelected does nothing, so only overriding options
        /// react.
        /// </summary>
        public void ReactToSelectedNodes(IEnumerable<TestTreeRow> selectedRows)
        {
            _toolWindowMenuOptions.Do(toolMenu => toolMenu.OnNodeSelected(selectedRows));
        }

        /// <summary>
        /// Takes a map from name to flag, the same shape GetSelectionState returns.
        /// </summary>
        public void SelectOptionsFromSettings(IDictionary<string, bool> settings)
        {
            ErrorHandler.DoWithErrorHandling(() => SelectOptionsFromSettingsInternal(settings));
        }

        /// <summary>
        /// Only options whose SaveCheckedState is true are included, keyed by class name. A checked
        /// vertical split yields "VerticalSplitMenuOption" mapped to true. A non-button item
        /// reports false through IsChecked.
        /// </summary>
        public Dictionary<string, bool> GetSelectionState()
        {
            var state = new Dictionary<string, bool>();

            var optionsToSave = _toolWindowMenuOptions.Where(t => t.SaveCheckedState);
            foreach (var toolWindowMenuOption in optionsToSave)
            {
                state[toolWindowMenuOption.GetType().Name] = toolWindowMenuOption.IsChecked;
            }

            return state;
        }

        /// <summary>
        /// A negative index means no image and returns null. Otherwise the same index is looked up
        /// in the dark list on a dark background, else in the light list.
        /// </summary>
        public System.Drawing.Image GetToolMenuImage(int imageIndex)
        {
            if (imageIndex < 0)
                return null;

            if (!BackColor.IsDark)
                return _toolMenuImages.Images[imageIndex];

            return _toolMenuImagesDark.Images[imageIndex];
        }

        private void ToolWindowMenuCreated(ToolWindowMenuOption toolWindowOption)
        {
            // Hands over the window, strip and this owner; the option builds its item and inserts
            // it itself.
            toolWindowOption.OnToolWindowMenuCreated(_testsWindow, _toolStrip, this);
        }

        private void MouseUpEventWasInvoked(object sender, MouseEventArgs e)
        {
            // Only the right button opens the popup, at the cursor's current screen position.
            if (e.Button == MouseButtons.Right)
                ShowVisiblePopup(Control.MousePosition);
        }
    }

    public abstract partial class ToolWindowMenuOption
    {
        /// <summary>
        /// Null until ToolWindowMenuCreated runs; Image, IsChecked, refresh and every show or hide
        /// dereference it.
        /// </summary>
        protected ToolStripItem _toolMenuItem;
        protected TestsWindow _toolWindow;
        protected ToolStrip _toolMenu;
        /// <summary>
        /// Owner supplying images and button size; set before ToolWindowMenuCreated reads it.
        /// </summary>
        protected TestWindowMenuOptions _menuOptions;

        /// <summary>
        /// IsVisible reads this field rather than the item, and it is set in the constructor before
        /// any item exists.
        /// </summary>
        private bool _isMenuVisible;
        private bool _allowToogleVisibility;

        /// <summary>
        /// Subclasses supply tooltip text, an image index (negative for none) and the selection
        /// action.
        /// </summary>
        protected abstract string GetOptionText();
        protected abstract int GetOptionImageIndex();
        protected abstract void OptionSelected(object sender, EventArgs e);

        /// <summary>
        /// New options start visible and allow visibility changes; their item is created later.
        /// </summary>
        protected ToolWindowMenuOption()
        {
            SetVisibileState(true);
            AllowVisibilityChange = true;
        }

        public virtual string Name
        {
            // Falls back to the class name when an option returns null text.
            get { return GetOptionText() ?? GetType().Name; }
        }

        public virtual string Identifier
        {
            get { return GetType().Name; }
        }

        public virtual System.Drawing.Image Image
        {
            get { return _toolMenuItem.Image; }
        }

        /// <summary>
        /// The fields must be set before ToolWindowMenuCreated, which reads _menuOptions for the
        /// image and size. The option is then inserted at the strip's front and registered with the
        /// service locator, even when it is kept off the strip.
        /// </summary>
        public void OnToolWindowMenuCreated(TestsWindow toolWindow, ToolStrip toolMenu, TestWindowMenuOptions menuOptions)
        {
            _menuOptions = menuOptions;
            _toolMenu = toolMenu;
            _toolWindow = toolWindow;

            ToolWindowMenuCreated();
            if (ShouldAddMenuItemToMenu())
                _toolMenu.Items.Insert(0, _toolMenuItem);

            ServiceLocator.Instance.AddInstance(this);
        }

        /// <summary>
        /// Returning false still builds the item and registers the option, but leaves the item off
        /// the strip.
        /// </summary>
        protected virtual bool ShouldAddMenuItemToMenu()
        {
            return true;
        }

        public virtual void ToolWindowMenuCreated()
        {
            // A negative image index gives a null image here, because GetToolMenuImage returns
            // null.
            _toolMenuItem = new ToolStripButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex()));
            _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
            _toolMenuItem.ToolTipText = GetOptionText();

            var size = _menuOptions.ToolWindowOptionSize;
            _toolMenuItem.Height = size;
            _toolMenuItem.Width = size;
        }

        protected void ToolWindowOnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => MouseClickEventWasInvoked(sender, e));
        }

        /// <summary>
        /// Opens at the button's bottom-right corner. For a 21-pixel button at strip position
        /// (42,0), on a strip at screen position (100,200), the popup opens at (163,221).
        /// </summary>
        protected void ShowVisibilePopupAtButtonLocation()
        {
            System.Drawing.Point buttonScreenLocation = _toolMenu.PointToScreen(_toolMenuItem.Bounds.Location);
            buttonScreenLocation.X += _toolMenuItem.Width;
            buttonScreenLocation.Y += _toolMenuItem.Height;
            _menuOptions.ShowVisiblePopup(buttonScreenLocation);
        }

        public virtual void RefreshMenuItemVisibleState()
        {
            var imageIndex = GetOptionImageIndex();
            // Options without an image keep their current item, tooltip included.
            if (imageIndex < 0)
                return;

            _toolMenuItem.Image = _menuOptions.GetToolMenuImage(imageIndex);
            _toolMenuItem.ToolTipText = GetOptionText();
        }

        public virtual void OnNodeSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
        }
        
        /// <summary>
        /// False by default, so GetSelectionState skips the option.
        /// </summary>
        public virtual bool SaveCheckedState { get { return false; } }

        /// <summary>
        /// SelectOption and EnsureOptionIsSelected both route through here under ErrorHandler.
        /// </summary>
        protected void OnOptionSelected(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => MenuOptionWasSelected(sender, e));
        }

        public bool IsChecked
        {
            get
            {
                // Items that are not ToolStripButton report unchecked.
                if (_toolMenuItem is ToolStripButton)
                    return ((ToolStripButton)_toolMenuItem).Checked;
                return false;
            }

            // The cast means setting this requires a ToolStripButton item.
            set
            {
                ((ToolStripButton)_toolMenuItem).Checked = value;
            }
        }

        public bool IsVisible
        {
            get
            {
                return _isMenuVisible;
            }
        }

        private void SetVisibileState(bool newValue)
        {
            _isMenuVisible = newValue;
        }

        public bool AllowVisibilityChange
        {
            get
            {
                return _allowToogleVisibility;
            }

            set
            {
                _allowToogleVisibility = value;
            }
        }


        /// <summary>
        /// Simulates a selection with the item as sender and empty event args.
        /// </summary>
        public void SelectOption()
        {
            OnOptionSelected(_toolMenuItem, new EventArgs());
        }

        /// <summary>
        /// Selects only when not already checked, passing the option as sender and null event args.
        /// </summary>
        public void EnsureOptionIsSelected()
        {
            if (!IsChecked)
                OnOptionSelected(this, null);
        }

        /// <summary>
        /// Keeps the field and the item's Visible flag equal; Hide, MakeVisible and
        /// ToogleVisibility all go through here.
        /// </summary>
        private void UpdateToolMenuVisibility(bool visibility)
        {
            SetVisibileState(visibility);
            _toolMenuItem.Visible = visibility;
        }

        public void ToogleVisibility()
        {
            // Flips the tracked state, not the item's Visible property.
            UpdateToolMenuVisibility(!IsVisible);
        }

        public void Hide()
        {
            UpdateToolMenuVisibility(false);
        }

        public void MakeVisible()
        {
            UpdateToolMenuVisibility(true);
        }
    }

    public class UnpinAllTestsMenuOption : ToolWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Unpin All";
        }

        protected override int GetOptionImageIndex()
        {
            return 16;
        }

        /// <summary>
        /// The pin clearing is queued through EngineActionRequester rather than called directly.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
            EngineActionRequester.QueueCodeWithinEngine(() => ServiceLocator.Get<ISelectedTests>().ClearAllPinnedTests());
        }
    }

    /// <summary>
    /// Toggle whose checked state is saved by GetSelectionState and drives the window's split
    /// orientation.
    /// </summary>
    public class VerticalSplitMenuOption : ToolWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Vertical Split";
        }

        public override bool SaveCheckedState
        {
            get
            {
                return true;
            }
        }

        protected override int GetOptionImageIndex()
        {
            return 14;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Toggle first, then copy the new checked value to the window so the button and the
            // layout agree.
            IsChecked = !IsChecked;
            _toolWindow.SplitPanesVertically = IsChecked;
        }
    }

}

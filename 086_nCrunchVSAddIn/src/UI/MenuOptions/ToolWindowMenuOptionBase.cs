/*
 * Common behaviour for every button on a tool window toolbar. BaseOnToolWindowMenuCreated stores
 * the window, toolbar and owning option list. It then calls the overridable ToolWindowMenuCreated
 * to build the button, inserts it at the front of the toolbar and registers the option with the
 * service locator. A left click runs the subclass's OptionSelected and then notifies the window. A
 * right click opens the owner's visibility popup beside the button. Visibility is tracked in a
 * field and on the button together. Settings writes go through SetUserSetting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public abstract class ToolWindowMenuOptionBase
    {
        private IToolWindowWithMenuOptions _toolWindow;
        /// <summary>
        /// Null until ToolWindowMenuCreated runs, so the members that use it need
        /// BaseOnToolWindowMenuCreated to have been called.
        /// </summary>
        protected ToolStripItem _toolMenuItem;
        protected ToolStrip _toolMenu;
        protected ToolWindowMenuOptions _menuOptions;
        /// <summary>
        /// Kept separately from the button's Visible property. A ToolStripItem reports itself
        /// hidden whenever its parent is not shown.
        /// </summary>
        private bool _isVisible;
        private bool _allowVisibilityChange;

        protected ToolWindowMenuOptionBase()
        {
            _isVisible = true;
            AllowVisibilityChange = true;
        }

        protected abstract string GetOptionText();
        protected abstract int GetOptionImageIndex();
        protected abstract void OptionSelected(object sender, EventArgs e);

        protected IToolWindowWithMenuOptions ToolWindow => _toolWindow;

        /// <summary>
        /// Falls back to the type name when the option has no text. This name is the key used when
        /// saving visibility.
        /// </summary>
        public virtual string Name => GetOptionText() ?? GetType().Name;

        public virtual string Identifier => GetType().Name;

        public virtual Image Image => _toolMenuItem.Image;

        public virtual bool SaveCheckedState => false;

        public bool IsChecked
        {
            // Reads false for any item that is not a ToolStripButton. The setter casts without a
            // check, so it throws for such items.
            get { return _toolMenuItem is ToolStripButton b ? b.Checked : false; }
            set { ((ToolStripButton)_toolMenuItem).Checked = value; }
        }

        public bool IsVisible => _isVisible;

        public bool AllowVisibilityChange
        {
            get { return _allowVisibilityChange; }
            set { _allowVisibilityChange = value; }
        }

        public void BaseOnToolWindowMenuCreated(IToolWindowWithMenuOptions toolWindow, ToolStrip toolMenu, ToolWindowMenuOptions menuOptions)
        {
            _menuOptions = menuOptions;
            _toolMenu = toolMenu;
            _toolWindow = toolWindow;
            // Runs after the three fields are set, because building the button reads _menuOptions
            // for the image and size.
            ToolWindowMenuCreated();
            if (ShouldAddMenuItemToMenu())
                _toolMenu.Items.Insert(0, _toolMenuItem);
            ServiceLocator.Instance.AddInstance(this);
        }

        protected virtual bool ShouldAddMenuItemToMenu()
        {
            return true;
        }

        public virtual void ToolWindowMenuCreated()
        {
            _toolMenuItem = new ToolStripButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex()));
            _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
            _toolMenuItem.ToolTipText = GetOptionText();
            // Buttons are square, with both sides taken from the owner's option size.
            _toolMenuItem.Height = _toolMenuItem.Width = _menuOptions.ToolWindowOptionSize;
        }

        protected void ToolWindowOnMouseUp(object sender, MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Only left and right buttons do anything. Other mouse buttons are ignored.
                switch (e.Button)
                {
                    case MouseButtons.Left:
                        OnOptionSelected(sender, e);
                        break;
                    case MouseButtons.Right:
                        ShowVisiblePopupAtButtonLocation();
                        break;
                }
            }, null);
        }

        protected void ShowVisiblePopupAtButtonLocation()
        {
            // Converts the button's top-left corner to screen coordinates, then moves to its
            // bottom-right corner. For example, a 20x20 button at (40, 0) on the toolbar opens the
            // popup at the screen point for (60, 20).
            var menuLocation = _toolMenu.PointToScreen(_toolMenuItem.Bounds.Location);
            menuLocation.X += _toolMenuItem.Width;
            menuLocation.Y += _toolMenuItem.Height;
            _menuOptions.ShowVisiblePopup(menuLocation);
        }

        public virtual void RefreshMenuItemVisibleState()
        {
            var imageIndex = GetOptionImageIndex();
            // A negative image index skips the whole refresh, so the tooltip is not updated
            // either.
            if (imageIndex < 0)
                return;

            _toolMenuItem.Image = _menuOptions.GetToolMenuImage(imageIndex);
            _toolMenuItem.ToolTipText = GetOptionText();
        }

        protected void OnOptionSelected(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                OptionSelected(sender, e);
                // Inside the same error-handled block, so if OptionSelected throws, the window is
                // not notified.
                TriggerAfterToolMenuOptionSelected();
            }, null);
        }

        protected virtual void TriggerAfterToolMenuOptionSelected()
        {
            ToolWindow.AfterToolMenuOptionSelected();
        }

        public void SelectOption()
        {
            OnOptionSelected(_toolMenuItem, new EventArgs());
        }

        public void EnsureOptionIsSelected()
        {
            // Already checked options are left alone, so calling this twice does not toggle the
            // option back off. The selection is made with null event arguments.
            if (IsChecked)
                return;

            OnOptionSelected(this, null);
        }

        private void SetToolMenuVisible(bool visible)
        {
            _isVisible = visible;
            // Both are updated together so IsVisible keeps the chosen state even when the toolbar
            // itself is hidden.
            _toolMenuItem.Visible = visible;
        }

        public void ToggleVisibility()
        {
            SetToolMenuVisible(!IsVisible);
        }

        public void Hide()
        {
            SetToolMenuVisible(false);
        }

        public void MakeVisible()
        {
            SetToolMenuVisible(true);
        }

        protected void SetUserSetting(ISetting setting, object value)
        {
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(false)), value);
        }
    }
}

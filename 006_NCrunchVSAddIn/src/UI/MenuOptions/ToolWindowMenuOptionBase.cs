/*
 * Forms the base for one toolbar option: it builds a ToolStripItem, passes clicks to the subclass
 * and tracks checked and visible state. BaseOnToolWindowMenuCreated stores the strip, the owning
 * options set and the window before ToolWindowMenuCreated runs, because creation reads images and
 * size from that set. A left mouse-up or SelectOption runs OptionSelected and then notifies the
 * window, while a right mouse-up opens the visibility popup.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
  public abstract class ToolWindowMenuOptionBase
  {
    protected ToolStripItem _toolMenuItem;
    protected ToolStrip _toolMenu;
    protected ToolWindowMenuOptions _menuOptions;
    protected abstract string GetOptionText();
    protected abstract int GetOptionImageIndex();
    protected abstract void OptionSelected(object sender, EventArgs e);

    protected IToolWindowWithMenuOptions ToolWindow { get; private set; }

    protected ToolWindowMenuOptionBase()
    {
      IsVisible = true;
      AllowVisibilityChange = true;
    }

    public virtual string Name
    {
      // Falls back to the type name when the option text is null.
      get { return GetOptionText() ?? GetType().Name; }
    }

    public virtual string Identifier
    {
      // Used as the key when ApplySettings matches stored visibility entries.
      get { return GetType().Name; }
    }

    public virtual Image Image
    {
      get { return _toolMenuItem.Image; }
    }

    public virtual bool SaveCheckedState
    {
      get { return false; }
    }

    public bool IsChecked
    {
      // Only a ToolStripButton can be checked, so other item kinds read as false. The setter casts
      // and throws for those kinds.
      get { return (_toolMenuItem as ToolStripButton)?.Checked == true; }
      set { ((ToolStripButton)_toolMenuItem).Checked = value; }
    }

    public bool IsVisible { get; private set; }

    public bool AllowVisibilityChange { get; set; }

    public void BaseOnToolWindowMenuCreated(IToolWindowWithMenuOptions toolWindow, ToolStrip toolMenu, ToolWindowMenuOptions menuOptions)
    {
      _menuOptions = menuOptions;
      _toolMenu = toolMenu;
      ToolWindow = toolWindow;
      ToolWindowMenuCreated();
      if (ShouldAddMenuItemToMenu())
      {
        // Inserting at index 0 places each new item before the items inserted earlier.
        _toolMenu.Items.Insert(0, _toolMenuItem);
      }
      ServiceLocator.Instance.AddInstance(this);
    }

    protected virtual bool ShouldAddMenuItemToMenu() => true;

    public virtual void ToolWindowMenuCreated()
    {
      // Default item: a button with the theme-appropriate image, square at the scaled option size.
      _toolMenuItem = new ToolStripButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex()));
      _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
      _toolMenuItem.ToolTipText = GetOptionText();
      _toolMenuItem.Width = _toolMenuItem.Height = _menuOptions.ToolWindowOptionSize;
      
    }

    protected void ToolWindowOnMouseUp(object sender, MouseEventArgs e)
    {
      ErrorHandler.DoWithErrorHandling(() =>
        {
          if (e.Button == MouseButtons.Right)
          {
            // Right-click shows the visibility popup under the button instead of selecting the
            // option.
            ErrorHandler.DoWithErrorHandling(ShowVisiblePopupAtButtonLocation);
          }
          else
          {
            OptionSelected(sender, e);
            TriggerAfterToolMenuOptionSelected();
          }

        });
    }

    protected void ShowVisiblePopupAtButtonLocation()
    {
      // Bounds are relative to the strip, so they are converted to screen coordinates. The popup
      // is then anchored at the item's bottom-right corner: an item at screen (100, 50) that is
      // 21×21 opens the popup at (121, 71).
      var popupLocation = _toolMenu.PointToScreen(_toolMenuItem.Bounds.Location);
      popupLocation.X += _toolMenuItem.Width;
      popupLocation.Y += _toolMenuItem.Height;
      _menuOptions.ShowVisiblePopup(popupLocation);
    }

    public virtual void RefreshMenuItemVisibleState()
    {
      var imageIndex = GetOptionImageIndex();
      // A negative index marks an item without an image, such as a separator, which keeps its
      // current state.
      if (imageIndex < 0) return;

      _toolMenuItem.Image = _menuOptions.GetToolMenuImage(imageIndex);
      _toolMenuItem.ToolTipText = GetOptionText();
    }

    protected void OnOptionSelected(object sender, EventArgs e)
    {
      ErrorHandler.DoWithErrorHandling(() =>
                                         {
                                           OptionSelected(sender, e);
                                           TriggerAfterToolMenuOptionSelected();
                                         });
    }

    protected virtual void TriggerAfterToolMenuOptionSelected()
    {
      ToolWindow.AfterToolMenuOptionSelected();
    }

    public void SelectOption()
    {
      // Raises the same path as a click, including the window notification.
      OnOptionSelected(_toolMenuItem, new EventArgs());
    }

    public void EnsureOptionIsSelected()
    {
      // Runs the option only when it is not already checked. Item kinds that are not buttons
      // always read unchecked, so they always run.
      if (!IsChecked)
      {
        OnOptionSelected(this, null);
      }
    }

    private void setVisibility(bool visible)
    {
      // IsVisible keeps the requested state, whereas ToolStripItem.Visible reads false whenever
      // its strip is not displayed.
      IsVisible = visible;
      _toolMenuItem.Visible = visible;
    }

    public void ToggleVisibility()
    {
      setVisibility(!IsVisible);
    }

    public void Hide()
    {
      setVisibility(false);
    }

    public void MakeVisible()
    {
      setVisibility(true);
    }

    protected void SetUserSetting(ISetting setting, object value)
    {
      ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(false)), value);
    }
  }
}

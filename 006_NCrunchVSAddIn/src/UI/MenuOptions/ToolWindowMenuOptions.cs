/*
 * Manages the options of one tool window's ToolStrip. It supplies them with theme-matched images
 * and a scaled size, and controls which of them are shown. Subclasses supply the visibility
 * settings, the ordered visible options and the storage of visibility. ApplySettings shows every
 * hideable option, hides those stored as false and tidies separators. The right-click popup lists
 * hideable options with check marks; clicking one toggles it, tidies separators and saves
 * visibility. Checked states of options with SaveCheckedState are read and restored by type name
 * through GetSelectionState and SelectOptionsFromSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
  public abstract class ToolWindowMenuOptions
  {
    protected ToolStrip _toolStrip;
    /// <summary>
    /// Starts empty and is filled outside this class; every loop here works over whatever it holds
    /// at call time.
    /// </summary>
    protected IList<ToolWindowMenuOptionBase> _menuOptions;
    private readonly ImageList _toolMenuImageList;
    private readonly ImageList _toolMenuImageListDark;
    private readonly IUIScaling _scaling;
    protected abstract ToolWindowMenuOptionBase[] GetVisibleMenuOptions();
    protected abstract Dictionary<string, bool> GetMenuOptionsVisibility();
    protected abstract void StoreVisibilityInSettings();

    protected IToolWindowWithMenuOptions Window { get; }

    protected ToolWindowMenuOptions(ToolStrip toolStrip, IToolWindowWithMenuOptions window, ImageList toolMenuImageList, ImageList toolMenuImageListDark)
    {
      _scaling = ServiceLocator.Get<IUIScaling>();
      _toolMenuImageListDark = toolMenuImageListDark;
      _toolMenuImageList = toolMenuImageList;
      _menuOptions = new List<ToolWindowMenuOptionBase>();
      _toolStrip = toolStrip;
      Window = window;
      // A right-click anywhere on the strip opens the visibility popup at the cursor.
      toolStrip.MouseUp += (sender, args) =>
                                  {
                                    if (args.Button == MouseButtons.Right)
                                      ShowVisiblePopup(Control.MousePosition);
                                  };
    }

    /// <summary>
    /// Scales the 21-pixel base size: a factor of 1.5 gives 31.5, which the cast truncates to 31.
    /// </summary>
    public int ToolWindowOptionSize => (int)(_scaling.GetScalingFactor(Window.GetControl()) * 21);

    public LightweightColor BackColor => ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor;

    public LightweightColor ForeColor => ServiceLocator.Get<ColorCoordinator>().CurrentForegroundColor;

    public void ApplySettings()
    {
      ErrorHandler.DoWithErrorHandling(() =>
                                      {
                                        // Every hideable option is made visible first, so options
                                        // missing from the settings or stored as true end up
                                        // shown.
                                        _menuOptions
                                          .Where(m => m.AllowVisibilityChange)
                                          .Do(m => m.MakeVisible());

                                        foreach (var invisibleItem in GetMenuOptionsVisibility().Where(v => !v.Value))
                                        {
                                          // Entries whose key matches no Identifier are ignored.
                                          // If two options share a type name, SingleOrDefault
                                          // throws and the error handler stops the remaining
                                          // entries from being applied.
                                          _menuOptions.SingleOrDefault(m => m.Identifier.Equals(invisibleItem.Key))?.Hide();
                                        }

                                        checkForDoubleSeparators();
                                      });
    }

    public void RefreshMenuItemVisibleState()
    {
      foreach (var menuOption in _menuOptions)
      {
        menuOption.RefreshMenuItemVisibleState();
      }
    }

    public void ShowVisiblePopup(Point popupLocation)
    {
      ErrorHandler.DoWithErrorHandling(() =>
                                         {
                                           var toolMenuOptions = new ContextMenuStrip();
                                           var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
                                           toolMenuOptions.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);


                                           // Options that cannot change visibility are left out of
                                           // the popup.
                                           foreach (var menuOption in _menuOptions.Where(m => m.AllowVisibilityChange))
                                           {
                                             var menuItem = new ToolStripMenuItem(menuOption.Name)
                                                              {
                                                                Checked = menuOption.IsVisible,
                                                                Image = menuOption.Image
                                                              };
                                             menuItem.Click += visibilityMenuItemClick;
                                             // The Tag carries the option so the click handler can
                                             // toggle it without a lookup.
                                             menuItem.Tag = menuOption;
                                             toolMenuOptions.Items.Add(menuItem);
                                           }

                                           toolMenuOptions.Closing += (sender, closingEventArgs) => ErrorHandler.DoWithErrorHandling(() =>
                                                                                                                                        {
                                                                                                                                          // Cancelling closes that come from item clicks keeps
                                                                                                                                          // the popup open, so several options can be toggled
                                                                                                                                          // in one visit. Clicking elsewhere still closes it.
                                                                                                                                          if (closingEventArgs.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                                                                                                                                            closingEventArgs.Cancel = true;
                                                                                                                                        });

                                           toolMenuOptions.Show(popupLocation.X, popupLocation.Y);
                                         });
    }

    private void visibilityMenuItemClick(object sender, EventArgs e)
    {
      ErrorHandler.DoWithErrorHandling(() =>
                                           {
                                             var menuItem = (ToolStripMenuItem)sender;
                                             // The check mark is flipped by hand so it tracks the
                                             // option's new visibility.
                                             menuItem.Checked = !menuItem.Checked;

                                             var menuOption = (ToolWindowMenuOptionBase)menuItem.Tag;
                                             menuOption.ToggleVisibility();

                                             // Separators are re-tidied before saving because
                                             // toggling an option can leave two separators next to
                                             // each other.
                                             checkForDoubleSeparators();

                                             StoreVisibilityInSettings();
                                           });
    }

    protected void SetUserSetting(ISetting setting, object value)
    {
      ServiceLocator
        .Get<IClientSettingsBlock>()
        .SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(false)), value);
    }


    private void checkForDoubleSeparators()
    {
      // All separators are shown first, so ones hidden by an earlier pass are judged again against
      // the current layout.
      showAllSeparators();

      var visibleMenuOptions = GetVisibleMenuOptions();

      if (visibleMenuOptions.Length <= 1) return;

      // The array is taken once before any hiding, so a run like [A, S1, S2, S3, B] hides S1 and
      // then S2, leaving only S3.
      for (var i = 1; i < visibleMenuOptions.Length; i++)
      {
        var option = visibleMenuOptions[i];
        var previousOption = visibleMenuOptions[Math.Max(i - 1, 0)];

        if (option is SeparatorMenuOption && previousOption is SeparatorMenuOption)
        {
          option.MakeVisible();
          previousOption.Hide();
        }
      }
    }

    private void showAllSeparators()
    {
      _menuOptions
        .Where(m => m is SeparatorMenuOption)
        .Do(m => m.MakeVisible());
    }

    public void SelectOptionsFromSettings(IDictionary<string, bool> settings)
    {
      ErrorHandler.DoWithErrorHandling(() =>
                                         {
                                           // Only options reporting SaveCheckedState take part. A
                                           // missing key leaves the option untouched.
                                           foreach (var menuOption in _menuOptions.Where(m => m.SaveCheckedState))
                                           {
                                             bool wasChecked;
                                             if (settings.TryGetValue(menuOption.GetType().Name, out wasChecked))
                                             {
                                               // SelectOption runs the option's action, so it is
                                               // invoked only when the stored state differs from
                                               // the current one.
                                               if (wasChecked != menuOption.IsChecked)
                                                 menuOption.SelectOption();
                                             }
                                           }
                                         });
    }

    public Dictionary<string, bool> GetSelectionState()
    {
      var result = new Dictionary<string, bool>();
      foreach (var menuOption in _menuOptions.Where(m => m.SaveCheckedState))
      {
        // Keyed by type name, so two options of the same type share one entry and the last one
        // written wins.
        result[menuOption.GetType().Name] = menuOption.IsChecked;
      }
      return result;
    }

    public Image GetToolMenuImage(int imageIndex)
    {
      // Negative indices mean "no image" and yield null instead of indexing the list.
      if (imageIndex < 0) return null;

      // Both image lists must hold matching images at the same indices, because the choice depends
      // only on whether the current background is dark.
      return BackColor.IsDark ? _toolMenuImageListDark.Images[imageIndex] : _toolMenuImageList.Images[imageIndex];
    }
  }
}

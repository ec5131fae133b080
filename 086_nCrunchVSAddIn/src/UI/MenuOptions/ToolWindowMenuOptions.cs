/*
 * Manages the options shown on a tool window's tool strip: which ones are visible, how that is
 * restored from and saved to settings, and a right-click popup that lets the user toggle them.
 * Subclasses supply the list of currently visible options, a map from option name to visibility,
 * and the way to persist it. This base class matches each map key against an option's runtime type
 * name. ApplySettings, the popup's click handler and SelectOptionsFromSettings all end by
 * collapsing runs of adjacent visible separators, so that only the last separator in each run
 * stays. Colors come from the color coordinator's current theme, and images come from the dark
 * image list when the background is dark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public abstract class ToolWindowMenuOptions
    {
        /// <summary>
        /// Taken from the service locator when the object is built, so an IUIScaling must already
        /// be registered by then.
        /// </summary>
        private readonly IUIScaling _UiScaling;
        private readonly ImageList _toolMenuImageListDark;
        private readonly ImageList _toolMenuImageList;
        /// <summary>
        /// Starts empty here. Every lookup, toggle and separator pass below works over this list.
        /// </summary>
        protected IList<ToolWindowMenuOptionBase> _menuOptions;
        protected ToolStrip _toolStrip;
        private readonly IToolWindowWithMenuOptions _window;

        protected abstract ToolWindowMenuOptionBase[] GetVisibleMenuOptions();
        protected abstract Dictionary<string, bool> GetMenuOptionsVisibility();
        protected abstract void StoreVisibilityInSettings();

        protected ToolWindowMenuOptions(ToolStrip toolStrip, IToolWindowWithMenuOptions window, ImageList toolMenuImageList, ImageList toolMenuImageListDark)
        {
            _UiScaling = ServiceLocator.Get<IUIScaling>();
            _toolMenuImageListDark = toolMenuImageListDark;
            _toolMenuImageList = toolMenuImageList;
            _menuOptions = new List<ToolWindowMenuOptionBase>();
            _toolStrip = toolStrip;
            _window = window;

            // MouseUp is a MouseEventHandler, so this binds to the MouseEventArgs overload of
            // StripMouseUp, which opens the visibility popup on a right click.
            toolStrip.MouseUp += StripMouseUp;
        }

        protected IToolWindowWithMenuOptions Window => _window;
        /// <summary>
        /// The multiply comes before the cast, so a factor of 1.5 gives 31.
        /// </summary>
        public int ToolWindowOptionSize => (int)(_UiScaling.GetScalingFactor(Window.GetControl()) * 21);

        public LightweightColor BackColor => ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor;

        public LightweightColor ForeColor => ServiceLocator.Get<ColorCoordinator>().CurrentForegroundColor;

        public void ApplySettings()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Options that have a stored visibility get it back first. The name map below can
                // then only hide options, never show them.
                _menuOptions
                    .Where(o => o.HasStoredVisibility())
                    .Do(o => o.RestoreStoredVisibility());

                var visibilityDictionary = GetMenuOptionsVisibility();

                foreach (var column in visibilityDictionary.Where(c => c.Value == false))
                {
                    // Keys are runtime type names, so the key "Foo" hides the option whose class
                    // is Foo. A key with no matching option is skipped by the null check.
                    // SingleOrDefault throws if two options share a type name.
                    var columnWithName = _menuOptions.SingleOrDefault
                    (
                        c => c.GetType().Name == column.Key
                    );
                    columnWithName?.Hide();
                }

                UpdateSeparatorVisibilities();
            });
        }

        public void RefreshMenuItemVisibleState()
        {
            foreach (var menuItem in _menuOptions)
            {
                menuItem.RefreshMenuItemVisibleState();
            }
        }

        public void ShowVisiblePopup(Point popupLocation)
        {
            ErrorHandler.DoWithErrorHandling(() => 
            {
                // A new popup is built on every call, so it always reflects the current visibility
                // and theme.
                var popup = new ContextMenuStrip();
                var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
                popup.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);

                // One checked item per option that may be hidden; clicking it toggles the option
                // and stores the new visibility.
                foreach (var option in _menuOptions.Where(o => o.AllowVisibilityChange))
                {
                    var menuItem = new ToolStripMenuItem(option.Name) { Checked = option.IsVisible, Image = option.Image };
                    // Each click flips the option, syncs the check mark to the resulting state,
                    // re-collapses separators, then saves, in that order, so the stored state
                    // matches what is shown.
                    menuItem.Click += (s, args) => ErrorHandler.DoWithErrorHandling(() =>
                    {
                        option.ToggleVisibility();
                        menuItem.Checked = option.IsVisible;
                        UpdateSeparatorVisibilities();
                        StoreVisibilityInSettings();
                    });
                    popup.Items.Add(menuItem);
                }

                popup.Show(popupLocation.X, popupLocation.Y);
            }
           );
        }

        private void StripMouseUp(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                foreach (var item in _toolStrip.Items)
                {
                    if (item is ToolStripDropDownItem i)
                        i.DropDown.Closing += (s, args) => ErrorHandler.DoWithErrorHandling(() =>
                        {
                            StoreVisibilityInSettings();
                        });
                }
            });
        }

        protected void SetUserSetting(ISetting setting, object value)
        {
            var settings = ServiceLocator.Get<IClientSettingsBlock>();
            settings.SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget()), value);
        }

        /// <summary>
        /// Every separator is first made visible again, so separators hidden by an earlier pass can
        /// reappear when the options between them come back.
        /// </summary>
        private void UpdateSeparatorVisibilities()
        {
            ResetSeparators();

            // The array is fetched once, so hiding entries inside the loop does not change which
            // pairs are compared.
            ToolWindowMenuOptionBase[] visibleMenuOptions = GetVisibleMenuOptions();
                
            if ( visibleMenuOptions.Length <= 1) 
                return;
                
            // Each visible entry is compared with the one before it. When both are separators, the
            // earlier one is hidden. For visible [A, S1, S2, S3, B]: i=2 hides S1, then i=3 hides
            // S2, leaving A, S3, B.
            for (var i = 1; i < visibleMenuOptions.Length; i++)
            {
                var menuOption = visibleMenuOptions[i];
                var opSepExample = visibleMenuOptions[Math.Max(i - 1, 0)];

                if (menuOption is SeparatorMenuOption && opSepExample is SeparatorMenuOption)
                {
                    menuOption.MakeVisible();
                    opSepExample.Hide();
                }
            }
        }

        private void ResetSeparators()
        {
            _menuOptions
                .Where(o => o is SeparatorMenuOption)
                .Do(o => o.MakeVisible());
        }

        public void SelectOptionsFromSettings(IDictionary<string, bool> settings)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // Everything is shown first, so options not marked false in the incoming settings
                // end up visible.
                foreach (var option in _menuOptions)
                {
                    option.SetVisibility(true);
                }

                if (settings.Any(s => s.Value == false))
                {
                    var visibilityDictionary = GetMenuOptionsVisibility();
                    // A name is hidden only when it is in the subclass's visibility map and is
                    // also false in the given settings. For settings {"X": false, "Y": true}, only
                    // X is hidden. Names missing from the map are ignored.
                    foreach (var column in visibilityDictionary.Where
                    (c =>
                            settings.Select(cx => cx.Key).Contains(c.Key) && settings.Any(s => s.Key.Equals(c.Key) && s.Value == false)
                    ))
                    {
                        var columnWithName = _menuOptions.SingleOrDefault
                        (
                            c => c.GetType().Name == column.Key
                        );
                        columnWithName?.Hide();
                    }
                }

                // Separators are collapsed here without being reset first, so separators hidden by
                // an earlier pass stay hidden.
                var visibleMenuOptions = GetVisibleMenuOptions();

                if (visibleMenuOptions.Length <= 1)
                    return;

                for (var i = 1; i < visibleMenuOptions.Length; i++)
                {
                    var menuOption = visibleMenuOptions[i];
                    var opSepExample = visibleMenuOptions[Math.Max(i - 1, 0)];

                    if (menuOption is SeparatorMenuOption && opSepExample is SeparatorMenuOption)
                    {
                        menuOption.MakeVisible();
                        opSepExample.Hide();
                    }
                }
            });
        }

        public Dictionary<string, bool> GetSelectionState()
        {
            var selections = new Dictionary<string, bool>();
            // Options with drop-downs are left out. Keys use the same type names that
            // ApplySettings and SelectOptionsFromSettings look up. Two options with the same type
            // name leave the later one's value.
            foreach (var o in _menuOptions.Where(o => o.HasDropDown == false))
            {
                selections[o.GetType().Name] = o.IsChecked;
            }
            return selections;
        }

        public Image GetToolMenuImage(int imageIndex)
        {
            // A negative index means the option has no image, and null is returned.
            if (imageIndex < 0)
                return null;
            return BackColor.IsDark ? _toolMenuImageListDark.Images[imageIndex] : _toolMenuImageList.Images[imageIndex];
        }

        void StripMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                ShowVisiblePopup(Control.MousePosition);
        }
    }
}

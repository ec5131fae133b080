/*
 * Owns the menu options of one tool-window strip and holds what they share: the light and dark
 * image lists, the scaled button size, the theme colours, and the right-click popup that toggles
 * each option's visibility. Subclasses choose which options count as visible, give the stored
 * visibility map and persist it. Applying settings and toggling visibility both end by collapsing
 * adjacent separators, and a toggle then persists through StoreVisibilityInSettings. Checked state
 * of options that opt in is saved and restored by type name.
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
using nCrunch.Common.EventPiping;
using nCrunch.Common.LifetimeManagement;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
	public abstract class ToolWindowMenuOptions
	{
		protected ToolStrip _toolStrip;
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
			// A right click on the strip background also opens the visibility popup, at the
			// cursor.
			toolStrip.MouseUp += (sender, args) =>
				{
					if (args.Button == MouseButtons.Right)
						ShowVisiblePopup(Control.MousePosition);
				};
		}

		/// <summary>
		/// The multiply comes before the cast, so a 1.5 scaling factor gives 31 pixels.
		/// </summary>
		public int ToolWindowOptionSize => (int)(_scaling.GetScalingFactor(Window.GetControl()) * 21);
			

		public LightweightColor BackColor => ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor;
		
		public LightweightColor ForeColor => ServiceLocator.Get<ColorCoordinator>().CurrentForegroundColor;
		
		public void ApplySettings()
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					// Every changeable option is made visible first, so only entries stored as
					// false end up hidden.
					_menuOptions.Where(m => m.AllowVisibilityChange).Do(m => m.MakeVisible());
					foreach (var invisibleItem in GetMenuOptionsVisibility().Where(v => v.Value == false))
							_menuOptions.SingleOrDefault(m => m.Identifier.Equals(invisibleItem.Key))?.Hide();

					checkForDoubleSeparators();
				});
		}

		public void RefreshMenuItemVisibleState()
		{
			foreach (var options in _menuOptions)
				options.RefreshMenuItemVisibleState();
		}

		public void ShowVisiblePopup(Point popupLocation)
		{
			ErrorHandler.DoWithErrorHandling(() =>
					{
						var popup = new ContextMenuStrip();

						var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

						popup.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);

						// Options with AllowVisibilityChange false, such as separators and
						// combined entries, are not listed.
						foreach (var option in _menuOptions.Where(m => m.AllowVisibilityChange))
						{
							var item = new ToolStripMenuItem(option.Name)
							{
								Checked = option.IsVisible,
								Image = option.Image
							};
							item.Click += visibilityMenuItemClick;
							item.Tag = option;

							popup.Items.Add(item);
						}

						popup.Closing += delegate (object sender, ToolStripDropDownClosingEventArgs closingEventArgs)
						{
							ErrorHandler.DoWithErrorHandling(() =>
							{
								// Cancelling closes caused by item clicks keeps the popup open, so
								// several options can be toggled in one visit.
								if (closingEventArgs.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
									closingEventArgs.Cancel = true;
							});
						};

						popup.Show(popupLocation.X, popupLocation.Y);
					});
		}

		void visibilityMenuItemClick(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					var item = (ToolStripMenuItem)sender;
					// The check mark is flipped by hand because the popup stays open and is not
					// rebuilt.
					item.Checked = !item.Checked;

					((ToolWindowMenuOptionBase)item.Tag).ToggleVisibility();

					checkForDoubleSeparators();
					StoreVisibilityInSettings();
				});
		}

		protected void SetUserSetting(ISetting setting, object value)
		{
			ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(false)), value);
		}

		private void checkForDoubleSeparators()
		{
			// All separators are shown first and then pairs are hidden again. For visible options
			// [A, S1, S2, B], S1 is hidden and S2 stays.
			showAllSeparators();

			var optionsToCheck = GetVisibleMenuOptions();
			if (optionsToCheck.Length <= 1) return;

			for (int i = 1; i < optionsToCheck.Length; i++)
			{
				var option = optionsToCheck[i];
				var previousOption = optionsToCheck[Math.Max(i - 1, 0)];

				if (option is SeparatorMenuOption && previousOption is SeparatorMenuOption)
				{
					option.MakeVisible();
					previousOption.Hide();
				}
			}
		}

		private void showAllSeparators()
		{
			_menuOptions.Where(m => m is SeparatorMenuOption).Do(m => m.MakeVisible());
		}

		public void SelectOptionsFromSettings(IDictionary<string, bool> settings)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var savedOptions = _menuOptions.Where(m => m.SaveCheckedState);

				foreach (var savedOption in savedOptions)
				{
					// Missing keys leave the option alone. SelectOption runs only when the stored
					// value differs from IsChecked.
					if (settings.TryGetValue(savedOption.GetType().Name, out var selected) && selected != savedOption.IsChecked)
						savedOption.SelectOption();
				}
			});
		}

		public Dictionary<string, bool> GetSelectionState()
		{
			var selectionState = new Dictionary<string, bool>();
			var savedOptions = _menuOptions.Where(m => m.SaveCheckedState);
			foreach (var savedField in savedOptions)
			{
				// Uses the same type-name key that SelectOptionsFromSettings reads, so the two
				// round-trip.
				selectionState[savedField.GetType().Name] = savedField.IsChecked;
			}
			return selectionState;
		}

		public Image GetToolMenuImage(int imageIndex)
		{
			// A negative index, as used by separators, gives no image.
			if (imageIndex < 0)
				return null;

			// Both image lists must hold matching images at every index, because the background
			// colour picks the list at call time.
			if (!BackColor.IsDark)
				return _toolMenuImageList.Images[imageIndex];
			return _toolMenuImageListDark.Images[imageIndex];
		}
	}
}

/*
 * Sets the shared life cycle of one tool-window menu option. BaseOnToolWindowMenuCreated must run
 * first. It stores the strip, the owning window and the options collection, lets the subclass
 * build _toolMenuItem, inserts it unless the subclass opts out, and registers the option with the
 * service locator. Mouse-up, click and programmatic selection all end in OptionSelected and then
 * TriggerAfterToolMenuOptionSelected. A right click instead opens the shared visibility popup.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
	public abstract class ToolWindowMenuOptionBase
	{
		/// <summary>
		/// Null until ToolWindowMenuCreated runs, so every member that touches it needs
		/// BaseOnToolWindowMenuCreated called first.
		/// </summary>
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

		/// <summary>
		/// Falls back to the type name only for null, so a separator's empty text gives an empty
		/// Name.
		/// </summary>
		public virtual string Name => GetOptionText() ?? GetType().Name;

		public virtual string Identifier => GetType().Name;

		public virtual Image Image => _toolMenuItem.Image;

		public virtual bool SaveCheckedState => false;

		public bool IsChecked
		{
			get => (_toolMenuItem as ToolStripButton)?.Checked ?? false;
			// The getter returns false for items that are not ToolStripButton, but this cast
			// throws for them, so only set it on button-based options.
			set => ((ToolStripButton)_toolMenuItem).Checked = value;
		}

		public bool IsVisible { get; private set; }

		public bool AllowVisibilityChange { get; set; }

		public void BaseOnToolWindowMenuCreated(IToolWindowWithMenuOptions toolWindow, ToolStrip toolMenu, ToolWindowMenuOptions menuOptions)
		{
			_menuOptions = menuOptions;
			_toolMenu = toolMenu;
			ToolWindow = toolWindow;
			// Subclasses read _menuOptions and _toolMenu while they build, so both are assigned
			// before this call.
			ToolWindowMenuCreated();

			if (ShouldAddMenuItemToMenu())
			{
				// Index 0 puts this item before everything already on the strip, so options
				// created later appear earlier.
				_toolMenu.Items.Insert(0, _toolMenuItem);
			}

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
			// Makes a square button sized by the scaled ToolWindowOptionSize.
			_toolMenuItem.Width = _toolMenuItem.Height = _menuOptions.ToolWindowOptionSize;
		}

		protected void ToolWindowOnMouseUp(object sender, MouseEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				if (e.Button == MouseButtons.Right)
				{
					// Show this or any other option's visibility menu
					ErrorHandler.DoWithErrorHandling(ShowVisiblePopupAtButtonLocation);
				}
				else
				{
					// Select this option
					OptionSelected(sender, e);
					TriggerAfterToolMenuOptionSelected();
				}
			});
		}

		protected void ShowVisiblePopupAtButtonLocation()
		{
			// Anchors the popup at the item's bottom-right corner. An item at screen (300, 100)
			// with size 21 opens the popup at (321, 121).
			var popupLocation = _toolMenu.PointToScreen(_toolMenuItem.Bounds.Location);
			popupLocation.X += _toolMenuItem.Width;
			popupLocation.Y += _toolMenuItem.Height;

			_menuOptions.ShowVisiblePopup(popupLocation);
		}

		public virtual void RefreshMenuItemVisibleState()
		{
			var image = GetOptionImageIndex();
			// Options without an image, such as separators with -1, are left untouched.
			if (image < 0)
				return;

			_toolMenuItem.Image = _menuOptions.GetToolMenuImage(image);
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
			OnOptionSelected(_toolMenuItem, new EventArgs());
		}

		public void EnsureOptionIsSelected()
		{
			// Selects only when the option is not already checked. It passes the option itself as
			// sender and null event args.
			if (!IsChecked)
				OnOptionSelected(this, null);
		}

		/// <summary>
		/// Sets the presentation parameters on the wrapped tool menu item
		/// directly. This also affects the IsVisible property.
		/// </summary>
		/// <param name="visible">True if menu item should be made visible, false otherwise</param>
		private void setVisibility(bool visible)
		{
			// The flag and the item are set together so IsVisible always matches the visible state
			// of the item.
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

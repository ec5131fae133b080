/*
 * Shows the engine modes as a split button whose drop-down has one entry per mode, checked for the
 * current mode, followed by a separator and a customise entry. The mode list and the current mode
 * are read from client settings when the menu is created and replaced by routed events afterwards.
 * Each change rebuilds the drop-down and refreshes the icon. Choosing a mode only publishes a
 * switch event and does not change state directly. The icon is the theme image tinted to the
 * engine mode colour, cached until that colour or the UI colours change.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.EngineModes;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.EngineModeCustomisation;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class EngineModesDropDownMenuOption : TestsWindowMenuOption
	{
		private ToolStripSplitButton _engineModesDropDown;
		private EngineMode[] _engineModes;
		private EngineModeId _currentEngineMode;
		private readonly ToolStripMenuItem _customiseMenu;
		private LightweightColor _currentColor;
		private Bitmap _toolMenuImage;

		public EngineModesDropDownMenuOption()
		{
			// Created once and added again on every rebuild, so its click handler is attached only
			// once.
			_customiseMenu = new ToolStripMenuItem { Text = "Customise Engine Modes"};
			_customiseMenu.Click += customiseMenuOnClick;
		}

		public override void ToolWindowMenuCreated()
		{
			EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(engineModeSwitched);
			EventRouter.SubscribeTo<EngineModesChangedEvent>(engineModesChanged);
			EventRouter.SubscribeTo<UIColorsChangedEvent>(colorsChangedEvent);
			
			_engineModesDropDown = new ToolStripSplitButton(getToolMenuImage()) {Width = _menuOptions.ToolWindowOptionSize, ToolTipText = "Engine Modes"};
			_engineModesDropDown.DropDownItemClicked += engineModesDropDownOnDropDownItemClicked;
			// Must come before bindToEngineModes, which reads _engineModes and _currentEngineMode.
			getCurrentEngineModes();
			bindToEngineModes();
			// Clicking the main part of the button opens the drop-down, just like clicking the
			// arrow.
			_engineModesDropDown.Click += (sender, args) =>
			{
				_engineModesDropDown.ShowDropDown();
			};
			_engineModesDropDown.MouseUp += ToolWindowOnMouseUp;
			_toolMenuItem = _engineModesDropDown;
		}

		private void colorsChangedEvent(UIColorsChangedEvent obj)
		{
			// Clearing the cache makes getToolMenuImage build again from GetToolMenuImage, which
			// picks the light or dark list for the new background.
			_toolMenuImage = null;
			RefreshMenuItemVisibleState();
		}

		private Image getToolMenuImage()
		{
			var engineModeColor = ServiceLocator.Get<Client.Settings.ClientSettings>().EngineModeColor.Get();
			// The cached bitmap is reused only while the configured colour is unchanged.
			if (_toolMenuImage != null && _currentColor == engineModeColor)
				return _toolMenuImage;

			_toolMenuImage = new Bitmap(_menuOptions.GetToolMenuImage(GetOptionImageIndex())).ShiftColorTo(engineModeColor);
			_currentColor = engineModeColor;
			return _toolMenuImage;
		}

		private void getCurrentEngineModes()
		{
			var settings = ServiceLocator.Get<Client.Settings.IClientSettingsBlock>();
			try
			{
				// Modes from settings are cloned before they are stored.
				_engineModes = settings.EngineModes.Select(e => e.Clone()).ToArray();
				_currentEngineMode = settings.CurrentMode.Id;
			}
			catch (Exception e)
			{
				Logger.LogLine($"Getting engine modes failed: {e}, EngineModes: {settings?.EngineModes}, CurrentMode: {settings?.CurrentMode}");
				
				_engineModes = _engineModes ?? new EngineMode[0];
				_currentEngineMode = new EngineModeId("Not intialised yet", EngineModeScope.Session);
			}
		}

		private void engineModesChanged(EngineModesChangedEvent engineModesChangedEvent)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					_engineModes = engineModesChangedEvent.EngineModes;
					// An event without a current mode keeps the previous one and replaces only the
					// list.
					if (engineModesChangedEvent.CurrentEngineMode?.Id != null)
						_currentEngineMode = engineModesChangedEvent.CurrentEngineMode.Id;

					bindToEngineModes();
					RefreshMenuItemVisibleState();
				});
		}

		private void bindToEngineModes()
		{
			// The whole drop-down is cleared and rebuilt, so check marks and entries always follow
			// the latest fields.
			_engineModesDropDown.DropDownItems.Clear();

			foreach (var engineMode in _engineModes ?? new EngineMode[0])
			{
				var menuItem = new ToolStripMenuItem();
				menuItem.Click += itemOnClick;
				menuItem.Text = engineMode.Id.Name;
				// Both name and scope must match. Two modes with the same name but different
				// scopes give only one checked entry.
				menuItem.Checked = _currentEngineMode.Name == engineMode.Id.Name && _currentEngineMode.Scope == engineMode.Id.Scope;
				// The Tag holds the mode id, which itemOnClick publishes and the drop-down handler
				// uses to skip this entry.
				menuItem.Tag = engineMode.Id;
				_engineModesDropDown.DropDownItems.Add(menuItem);	
			}

			_engineModesDropDown.DropDownItems.Add(new ToolStripSeparator());
			_engineModesDropDown.DropDownItems.Add(_customiseMenu);
		}

		private void customiseMenuOnClick(object sender, EventArgs e)
		{
			new EngineModeCustomisationWindow().ShowDialogInFront();
 		}

		private void itemOnClick(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					var item = (ToolStripMenuItem)sender;
					// A Tag that is missing or not an EngineModeId gives null, and nothing is
					// published.
					var selectedEngineModeId = item?.Tag as EngineModeId?;
					if (selectedEngineModeId != null)
					{
						EventRouter.Publish(new EngineModeSwitchedInUIEvent(selectedEngineModeId, true));
					}
				});
		}

		private void engineModeSwitched(EngineModeSwitchedInUIEvent engineModeSwitchedEvent)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					// A null id becomes the default EngineModeId instead of throwing.
					_currentEngineMode = engineModeSwitchedEvent.EngineModeId.GetValueOrDefault();
					bindToEngineModes();
					RefreshMenuItemVisibleState();
				});
		}

		/// <summary>
		/// Also fires for items that itemOnClick handles; those publish from itemOnClick only. If
		/// names repeat, the last matching mode wins.
		/// </summary>
		private void engineModesDropDownOnDropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					// Matching is done by display text alone, so scope plays no part here.
					var text = e.ClickedItem.Text;
					EngineModeId? engineMode = null;
					foreach (var em in _engineModes)
					{
						if (em.Id.Name.Equals(text))
							engineMode = em.Id;
					}
					if (engineMode != null && !(e.ClickedItem.Tag is EngineModeId))
						EventRouter.Publish(new EngineModeSwitchedInUIEvent(engineMode, true));
				});
		}

		protected override string GetOptionText()
		{
			return "Engine Modes";
		}

		protected override int GetOptionImageIndex()
		{
			return 22;
		}

		protected override void OptionSelected(object sender, EventArgs e)
		{
			// Nothing to do, actual selection code is in the item selections
		}

		public override void RefreshMenuItemVisibleState()
		{
			// Uses the tinted cached image instead of the index-based image, and leaves the
			// tooltip as it is.
			_toolMenuItem.Image = getToolMenuImage();
			_toolMenuItem.Invalidate();
		}

		/// <summary>
		/// Empty, so choosing this option does not call the tool window's
		/// AfterToolMenuOptionSelected.
		/// </summary>
		protected override void TriggerAfterToolMenuOptionSelected()
		{
		}
	}
}

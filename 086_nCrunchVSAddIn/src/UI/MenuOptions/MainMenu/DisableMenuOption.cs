/*
 * Main menu command, id 258, that switches the system off by publishing a system disabled event.
 * It is visible only while engines are available, and it is enabled unless the system has been
 * disabled; engine enable and disable events reset that flag. On selection the menu state is
 * updated before the event goes out, and any exception is logged rather than thrown from the menu
 * handler.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Core.Events;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.EngineHosting;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class DisableMenuOption : IMainMenuOption
	{
		private bool _systemDisabled;
		private bool _enginesAvailable;
		/// <summary>
		/// These fields cache the state last pushed to the menu, starting at hidden and enabled to
		/// match the defaults.
		/// </summary>
		private bool _visibility;
		private bool _isEnabled = true;
		private CommandID _commandId;

		public DisableMenuOption()
		{
			EventRouter.SubscribeTo<SystemDisabledEvent>(OnModeChanged);
			EventRouter.SubscribeTo<EngineEnabledEvent>(OnModeChanged);
			EventRouter.SubscribeTo<EngineDisabledEvent>(OnModeChanged);
		}

		private void OnModeChanged(SystemDisabledEvent systemDisabledEvent)
		{
			// Any system disabled event greys out the command, whatever argument the event
			// carries.
			_systemDisabled = true;
			OnModeChanged();
		}

		private void OnModeChanged(EngineEnabledEvent _)
		{
			_systemDisabled = false;
			_enginesAvailable = true;

			OnModeChanged();
		}

		private void OnModeChanged(EngineDisabledEvent _)
		{
			_systemDisabled = false;
			_enginesAvailable = false;

			OnModeChanged();
		}

		public void OnOptionSelected(object sender, EventArgs e)
		{
			try
			{
				// The menu is updated before publishing, so the command is already greyed out when
				// subscribers react.
				_systemDisabled = true;
				OnModeChanged();
				var systemDisabledEvent = new SystemDisabledEvent(true);
				// This class's own subscription also receives the event and sets the same flag
				// again.
				EventRouter.Publish(systemDisabledEvent);
			}
			catch (Exception x)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(x, ErrorCategory.Default);
			}
		}

		private void OnModeChanged()
		{
			// Example: if the engines are enabled and this option is then selected, visible is
			// true and enabled is false.
			bool shouldBeVisible = _enginesAvailable;
			bool shouldBeEnabled = !_systemDisabled;

			var vsMenu = ServiceLocator.Get<IVsMenu>();

			if (_visibility != shouldBeVisible)
			{
				_visibility = shouldBeVisible;
				vsMenu.SetMenuCommandVisibility(CommandID, shouldBeVisible);
			}

			if (_isEnabled != shouldBeEnabled)
			{
				_isEnabled = shouldBeEnabled;
				vsMenu.SetMenuCommandEnabledStatus(CommandID, shouldBeEnabled);
			}
		}

		#region IMainMenuOption Members

		public void OnMainMenuCreated()
		{

		}

		public int GetMainMenuId => 258;

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => false;

        public bool IsEnabledByDefault => true;

		#endregion
	}
}

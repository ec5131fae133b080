/*
 * A WinForms user control base that opens and closes itself according to two conditions: whether
 * the engine is usable, set by the engine-enabled and system-disabled events, and whether the host
 * reports the window as open, set through OnOpenAccordingToDte and OnCloseAccordingToDte. The
 * constructor registers the instance with the service locator and subscribes every handler on the
 * UI thread. The first open runs Initialise once. Settings are applied once both that has happened
 * and the settings-loaded event has arrived. A solution close clears that so the next settings
 * load reapplies them.
 */
using System.Windows.Forms;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using UserControl = System.Windows.Forms.UserControl;

namespace nCrunch.VSAddIn.UI
{
	public abstract class DockableWindow : UserControl
	{
		/// <summary>
		/// Set after Initialise has run on the first open and never cleared, so Initialise runs
		/// once per instance.
		/// </summary>
		private bool hasBeenInitialised;
		private bool isOpen;
		private bool isOpenAccordingToDte;
		private bool isUsableAccordingToEngine;
		private bool isUsableAccordingToModel;
		/// <summary>
		/// Cleared on solution close so the next settings-loaded event applies settings again.
		/// </summary>
		protected bool _settingsApplied;
		private IUIScaling _uiScaling;
		/// <summary>
		/// Zero means not yet computed; the scaling-changed event resets it to zero.
		/// </summary>
		private double _scalingFactor;

		public DockableWindow()
		{
			ServiceLocator.Instance.AddInstance(this);
			EventRouter.SubscribeTo<EngineEnabledEvent>(UpdateUsability, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<SystemDisabledEvent>(UpdateUsability, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<ClientSnapshotSettingsLoadedEvent>(UpdateInitialisedState, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<DteSolutionClosedEvent>(OnDteClose, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<UiScalingChangedEvent>(OnScalingFactorChanged, EventSubscriptionThread.UIThread);
		}

		/// <summary>
		/// Computed lazily and cached. If GetScalingFactor returns 0, the value is recomputed on
		/// every read.
		/// </summary>
		public double ScalingFactor
		{
			get
			{
				if (_scalingFactor == 0)
				{
					_scalingFactor = UiScaling.GetScalingFactor(this);
				}

				return _scalingFactor;
			}
		}

		public bool IsOpenAccordingToDte => isOpenAccordingToDte;
		public bool IsOpen => isOpen;

		private void UpdateUsability(EngineEnabledEvent data)
		{
			isUsableAccordingToEngine = true;
			UpdateUsability();
		}

		private void UpdateUsability(SystemDisabledEvent data)
		{
			isUsableAccordingToEngine = false;
			UpdateUsability();
		}

		private void UpdateInitialisedState(ClientSnapshotSettingsLoadedEvent data)
		{
			isUsableAccordingToModel = true;
			TryToApplySettings();
		}

		private void OnDteClose(DteSolutionClosedEvent data)
		{
			isUsableAccordingToModel = false;
			_settingsApplied = false;
		}

		public void OnOpenAccordingToDte()
		{
			isOpenAccordingToDte = true;
			UpdateUsability();
		}

		public void OnCloseAccordingToDte()
		{
			isOpenAccordingToDte = false;
			UpdateUsability();
		}

		/// <summary>
		/// Subclasses may override this to add conditions; by default only the engine state counts.
		/// </summary>
		protected virtual bool IsUsable => isUsableAccordingToEngine;

		/// <summary>
		/// There are three outcomes. If the window is usable and open per the host but not yet
		/// open, OnOpen runs. If either condition is false while the window is open, OnClose runs.
		/// Otherwise nothing happens. For example, reopening in the host while the engine is
		/// disabled does nothing until the engine-enabled event arrives.
		/// </summary>
		private void UpdateUsability()
		{
			if (IsUsable && isOpenAccordingToDte && !isOpen)
			{
				OnOpen();
			}
			else
				if (!IsUsable || !isOpenAccordingToDte)
				{
					if (isOpen)
					{
						OnClose();
					}
				}
		}

		/// <summary>
		/// Reached both from the settings-loaded event and from the first open, because either may
		/// come first; settings apply only once both have happened.
		/// </summary>
		private void TryToApplySettings()
		{
			if (hasBeenInitialised && isUsableAccordingToModel)
			{
				if (_settingsApplied)
				{
					return;
				}

				ApplySettings();
				OnSettingsApplied();
				_settingsApplied = true;
			}
		}

		public virtual void OnOpen()
		{
			isOpen = true;
			ReadyForSettings();
		}

		protected virtual void OnSettingsApplied()
		{
		}

		/// <summary>
		/// Only the first open initialises, then tries to apply settings in case they were loaded
		/// before the window ever opened.
		/// </summary>
		private void ReadyForSettings()
		{
			if (!hasBeenInitialised)
			{
				Initialise();
				hasBeenInitialised = true;
				TryToApplySettings();
			}
		}

		protected virtual bool AutoResizeWhenSizeIsWrong => true;

		public virtual void OnClose()
		{
			isOpen = false;
		}

		protected virtual void Initialise()
		{
		}

		protected virtual void ApplySettings()
		{
		}

		public virtual string Caption => null;

		public IUIScaling UiScaling
		{
			get
			{
				if (_uiScaling == null)
				{
					_uiScaling = ServiceLocator.Get<IUIScaling>();
				}

				return _uiScaling;
			}
		}

		private void OnScalingFactorChanged(UiScalingChangedEvent d)
		{
			// Forces the next ScalingFactor read to query the scaling service again.
			_scalingFactor = 0;
		}
	}
}

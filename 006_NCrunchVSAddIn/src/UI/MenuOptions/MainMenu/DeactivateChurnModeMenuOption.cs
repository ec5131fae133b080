/*
 * Main-menu entry that turns churn mode off and mirrors the activate option: it is visible only
 * while churn mode is active and enabled only while the engine is enabled. Engine and churn-mode
 * events, subscribed on the VS main thread in the constructor, update cached flags. refreshStatus
 * then sends the menu only the state that changed. Selecting the option publishes the deactivation
 * event with a true argument.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
  public class DeactivateChurnModeMenuOption : IMainMenuOption
  {
    private bool _engineEnabled;
    private bool _churnModeActive;
    /// <summary>
    /// The cached menu state starts at the defaults, hidden and enabled, so the first refresh sends
    /// only what differs from them.
    /// </summary>
    private bool _optionVisible;
    private bool _optionEnabled = true;

    public DeactivateChurnModeMenuOption()
    {
      EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled, EventSubscriptionThread.VSMain);
      EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled, EventSubscriptionThread.VSMain);
      EventRouter.SubscribeTo<ChurnModeActivatedEvent>(churnModeActivated, EventSubscriptionThread.VSMain);
      EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>(churnModeDeactivated, EventSubscriptionThread.VSMain);
    }

    private void churnModeDeactivated(ChurnModeDeactivatedEvent obj)
    {
      _churnModeActive = false;
      refreshStatus();
    }

    private void churnModeActivated(ChurnModeActivatedEvent obj)
    {
      _churnModeActive = true;
      refreshStatus();
    }

    private void engineDisabled(EngineDisabledEvent obj)
    {
      // A disabled engine means churn mode is off too, which hides this option.
      _churnModeActive = false;
      _engineEnabled = false;
      refreshStatus();
    }

    private void engineEnabled(EngineEnabledEvent obj)
    {
      _engineEnabled = true;
      refreshStatus();
    }

    private void refreshStatus()
    {
      // Example: if the engine is enabled and then churn mode is activated, visible becomes true
      // (sent, since it was false) and enabled stays true (unchanged, so skipped).
      bool optionVisible = _churnModeActive;
      bool optionEnabled = _engineEnabled;

      IVsMenu vsMenu = ServiceLocator.Get<IVsMenu>();

      if (_optionVisible != optionVisible)
      {
        _optionVisible = optionVisible;
        vsMenu.SetMenuCommandVisibility(CommandID, optionVisible);
      }

      if (_optionEnabled != optionEnabled)
      {
        _optionEnabled = optionEnabled;
        vsMenu.SetMenuCommandEnabledStatus(CommandID, optionEnabled);
      }
    }

    public void OnOptionSelected(object sender, EventArgs e)
    {
      EventRouter.Publish(new ChurnModeDeactivatedEvent(true));
    }

    public void OnMainMenuCreated()
    {
    }

    public int GetMainMenuId => 849;

    public CommandID CommandID { get; set; }
    public bool IsVisibleByDefault => false;
    public bool IsEnabledByDefault => true;
  }
}

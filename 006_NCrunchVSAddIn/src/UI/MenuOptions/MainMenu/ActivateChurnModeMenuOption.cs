/*
 * Main-menu entry that turns churn mode on. It is shown only while churn mode is off and enabled
 * only while the engine is enabled. The constructor subscribes to engine and churn-mode events on
 * the VS main thread. Each handler updates the cached flags and calls refreshStatus, which sends
 * the menu only the visibility or enabled state that changed. Selecting the option publishes the
 * activation event, and this instance is also subscribed to that event.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
  public class ActivateChurnModeMenuOption : IMainMenuOption
  {
    private bool _engineEnabled;
    private bool _churnModeActive;
    /// <summary>
    /// These two fields hold the last state sent to the menu and start at the defaults, disabled
    /// and visible, matching IsEnabledByDefault and IsVisibleByDefault so that the first refresh
    /// sends only real differences.
    /// </summary>
    private bool _optionEnabled;
    private bool _optionVisible = true;

    public ActivateChurnModeMenuOption()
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
      // A disabled engine also means churn mode is off, so the option becomes visible again but
      // greyed out.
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
      bool optionVisible = !_churnModeActive;
      bool optionEnabled = _engineEnabled;

      IVsMenu vsMenu = ServiceLocator.Get<IVsMenu>();

      // Comparing with the cached value skips redundant menu calls. For example, if churn mode is
      // activated while the engine is enabled, visible goes from true to false and is sent, while
      // enabled stays true and is skipped.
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
      // The activation event is published with an empty test list.
      EventRouter.Publish(new ChurnModeActivatedEvent(Array.Empty<TestName>()));
    }

    public void OnMainMenuCreated()
    {
    }

    public int GetMainMenuId => 848;

    public CommandID CommandID { get; set; }
    public bool IsVisibleByDefault => true;
    public bool IsEnabledByDefault => false;
  }
}

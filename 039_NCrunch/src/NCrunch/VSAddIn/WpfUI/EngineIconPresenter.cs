/*
 * Drives the engine status icon and its hover popup. Engine-state updates arrive on the main
 * thread, are stored in _currentState and redraw the icon, and they also refresh the popup while
 * it is open. The mouse handlers that PrepareIcon hooks onto the base class's _icon queue UI
 * actions for each input. Entering the icon shows the popup with the stored state, leaving it
 * hides the popup, a left click opens the tests window and a right click opens the menu.
 * _popupIsOpen is the shared flag that keeps showing and hiding in step.
 */
using System.Windows.Input;
using nCrunch.Client.UI;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.StatusIcon;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.WpfUI
{
    public class EngineIconPresenter : StatusIconPresenter
    {
        private readonly IVsMenu _vsMenu;
        private readonly StatusIconWindow _popupWindow;
        private bool _popupIsOpen;
        /// <summary>
        /// Written by the update handler and read inside the queued UI actions. It is null until
        /// the first update arrives.
        /// </summary>
        private volatile EngineStateSummary _currentState;

        public EngineIconPresenter(IStatusIconRenderer host) : base(host, true)
        {
            // Subscribing on the main thread lets the handler touch the popup window directly.
            EventRouter.SubscribeTo<EngineStateUpdatedEvent>(
                engineStateUpdatedEvent, 
                EventSubscriptionThread.MainThread, 
                null, 
                200);

            _vsMenu = ServiceLocator.Get<IVsMenu>(); 
            _popupWindow = new StatusIconWindow();
        }

        private void engineStateUpdatedEvent(EngineStateUpdatedEvent e)
        {
            _currentState = e.StateSummary;

            // A closed popup is not updated here; icon_MouseEnter applies the latest stored state
            // when the popup next opens.
            if(_popupIsOpen)
                _popupWindow.ApplyEngineState(e.StateSummary);

            UpdateIconState(_currentState);
        }

        protected override void PrepareIcon()
        {
            _icon.MouseDown += icon_MouseDown;
            _icon.MouseEnter += icon_MouseEnter;
            _icon.MouseLeave += icon_MouseLeave;
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            QueuedActionHandler.QueueUIAction(() =>
                                              {
                                                  // The pointer is checked again when the queued
                                                  // action runs, so leaving and re-entering quickly
                                                  // before then keeps the popup open.
                                                  if (_popupIsOpen && !_icon.IsMouseDirectlyOver)
                                                  {
                                                      _popupIsOpen = false;
                                                      _popupWindow.HideWindow();
                                                  }
                                              });
        }

        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            QueuedActionHandler.QueueUIAction(() =>
                                              {
                                                  // The hover popup is not shown while the menu's own
                                                  // popup is open.
                                                  if (!_popupIsOpen && !_vsMenu.IsPopupOpen())
                                                  {
                                                      _popupIsOpen = true;
                                                      // Colours are bound before the state is applied and
                                                      // the window shown. The state may still be null if
                                                      // no update has arrived yet.
                                                      _popupWindow.BindToColors();
                                                      _popupWindow.ApplyEngineState(_currentState);
                                                      _popupWindow.ShowWindow();
                                                  }
                                              });
        }

        private void icon_MouseDown(object sender, MouseEventArgs e)
        {
            // If both buttons are down, the left button wins and only the tests window is shown.
            if (e.LeftButton == MouseButtonState.Pressed)
                QueuedActionHandler.QueueUIAction(TestsWindow.ShowAndFocus);
            else if (e.RightButton == MouseButtonState.Pressed)
                QueuedActionHandler.QueueUIAction(() =>
                                                  {
                                                      _vsMenu.ShowPopUp();
                                                      // Once the context menu is up, any hover popup is
                                                      // closed so the two do not overlap.
                                                      if (_popupIsOpen)
                                                      {
                                                          _popupIsOpen = false;
                                                          _popupWindow.HideWindow();
                                                      }
                                                  });
        }
    }
}

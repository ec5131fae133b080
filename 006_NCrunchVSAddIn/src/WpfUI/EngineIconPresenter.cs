/*
 * Drives the engine status icon. It keeps the latest engine state from routed events and redraws
 * the icon with that state. It shows a detail popup while the mouse hovers over the icon, if no
 * Visual Studio menu popup is open. A left click opens the tests window, and a right click opens
 * the menu and closes the popup. Mouse handlers queue their work as UI actions, and _popupIsOpen
 * keeps show and hide calls paired.
 */
using System.Windows.Input;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.UI;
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
        /// Written by the state event handler and read inside queued UI actions, so the popup can
        /// be filled with the most recent state when it opens.
        /// </summary>
        private volatile EngineStateSummary _currentState;

        public EngineIconPresenter(IStatusIconRenderer host)
            : base(host, true)
        {
            // Subscribes with UIAsSoonAsPossible delivery. The last argument, 200, is passed
            // through as given.
            EventRouter.SubscribeTo<EngineStateUpdatedEvent>(engineStateUpdatedEvent, EventSubscriptionThread.UIAsSoonAsPossible, null, 200);

            this._vsMenu = ServiceLocator.Get<IVsMenu>();
            this._popupWindow = new StatusIconWindow();
        }

        /// <summary>
        /// The popup is refreshed only while it is open. A closed popup picks up the stored state
        /// when the mouse next enters.
        /// </summary>
        private void engineStateUpdatedEvent(EngineStateUpdatedEvent e)
        {
            this._currentState = e.StateSummary;
            if (_popupIsOpen)
                this._popupWindow.ApplyEngineState(e.StateSummary);

            UpdateIconState(this._currentState);
        }

        /// <summary>
        /// Hooks the mouse events to _icon, which the base class provides.
        /// </summary>
        protected override void PrepareIcon()
        {
            this._icon.MouseDown += icon_MouseDown;
            this._icon.MouseEnter += icon_MouseEnter;
            this._icon.MouseLeave += icon_MouseLeave;
        }

        private void icon_MouseLeave(object sender, MouseEventArgs e)
        {
            QueuedActionHandler.QueueUIAction(() =>
            {
                // The check runs when the queued action runs, not when the mouse left, so a
                // pointer that has already come back over the icon keeps the popup open.
                if (_popupIsOpen && this._icon.IsMouseDirectlyOver == false)
                {
                    this._popupIsOpen = false;
                    this._popupWindow.HideWindow();
                }
            });
        }

        private void icon_MouseEnter(object sender, MouseEventArgs e)
        {
            QueuedActionHandler.QueueUIAction(() =>
            {
                // The popup is not shown while a Visual Studio menu popup is open, so the two do
                // not overlap. Colours and state are applied before showing so the popup never
                // appears stale.
                if (!_popupIsOpen && !_vsMenu.IsPopupOpen())
                {
                    this._popupIsOpen = true;

                    this._popupWindow.BindToColors();
                    this._popupWindow.ApplyEngineState(this._currentState);

                    this._popupWindow.ShowWindow();
                }
            });
        }

        private void icon_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                QueuedActionHandler.QueueUIAction(() => TestsWindow.ShowAndFocus());
            else if (e.RightButton == MouseButtonState.Pressed)
                QueuedActionHandler.QueueUIAction(() =>
                {
                    // The menu is shown first, then any open hover popup is hidden and the flag
                    // cleared, so the next mouse enter can reopen it.
                    _vsMenu.ShowPopUp();

                    if (!_popupIsOpen)
                        return;

                    _popupIsOpen = false;
                    this._popupWindow.HideWindow();
                });
        }
    }
}

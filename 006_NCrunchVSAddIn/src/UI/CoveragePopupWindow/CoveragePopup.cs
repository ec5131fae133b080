/*
 * Shows a coverage popup near a given point, keeping one cached window per display scaling factor
 * and reusing it on later opens. ShowPopup prepares the window for the parent's scaling factor,
 * lets the subclass bind data through its callback, places it so it stays above the screen's lower
 * edge, and shows it through the popup shower. When the container's current factor has no
 * first-show entry, it does a hidden show and close, then queues the real show. ClosePopup hides
 * the current window, and also runs whenever a scope frame request for the user interface arrives.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public abstract class CoveragePopup : ICoveragePopup
    {

        /// <summary>
        /// Shared by every instance: set by doShowPopup and cleared by ClosePopup, so any popup
        /// closing resets it.
        /// </summary>
        public static bool PopupWindowIsOpen = false;

        private bool _popupIsOpen;

        protected CachedScaledWindowContainer<CoveragePopupWindow> _cachedPopupWindowContainer = new CachedScaledWindowContainer<CoveragePopupWindow>();
        /// <summary>
        /// Records, per scaling factor, whether the first show is still pending; ShowPopup takes
        /// the hidden-show path only for a factor with no entry here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<double, bool> _isFirstTimeShow = new System.Collections.Generic.Dictionary<double, bool>();

        public CoveragePopup()
        {
            EventRouter.SubscribeTo<RdiScopeFrameRequestedEvent>(delegate (RdiScopeFrameRequestedEvent e)
            {
                if (e.ForUserInterface)
                {
                    ClosePopup();
                }
            });

            _imageList = TestsWindow.GlobalTreeImageList;
        }

        private ImageList _imageList;

        private IUIScaling _uiScaling;
        private IPopupShower _popupShower;
        protected abstract CoveragePopupWindow CreatePopupWindow(ImageList imageList);

        /// <summary>
        /// Both services are resolved from the service locator on first use and then cached in
        /// their fields.
        /// </summary>
        public IUIScaling UiScaling => _uiScaling ??= ServiceLocator.Get<IUIScaling>();
        public IPopupShower PopupShower => _popupShower ??= ServiceLocator.Get<IPopupShower>();

        private void preparePopup(IntPtr parentWindow)
        {
            // A visible popup is hidden before the container switches to the window for this
            // parent's scaling factor.
            if (_popupIsOpen)
                ClosePopup();

            var currentScalingFactor = UiScaling.GetScalingFactor(parentWindow);

            if (!_cachedPopupWindowContainer.ContainsWindowForScalingFactor(currentScalingFactor))
            {
                _cachedPopupWindowContainer.SetWindowFor(currentScalingFactor, CreatePopupWindow(_imageList));
                _isFirstTimeShow.Add(currentScalingFactor, true);
            }

            _cachedPopupWindowContainer.Activate(currentScalingFactor);
        }

        /// <summary>
        /// The purpose of this method is to check whether the window has to be opened for the first time or not.
        /// We are fake showing the window the first time it opens. The goal of this is to let the builder calculate
        /// the documents' widths and heights so that opening the popup in the second time will be instantaneous.
        /// </summary>
        protected void ShowPopup(IntPtr parentWindow, Point position, Action<bool> bindingAction)
        {
            // Checked against the factor last activated in the container, before preparePopup runs
            // for this parent.
            if (!_isFirstTimeShow.ContainsKey(_cachedPopupWindowContainer.CurrentScalingFactor))
            {
                _isFirstTimeShow[_cachedPopupWindowContainer.CurrentScalingFactor] = false;
                preparePopup(parentWindow);
                bindingAction(true);
                doShowPopup(position, isFakeShow: true);
                ClosePopup();

                // Runs later on the UI action queue, so the real show comes after the hidden show
                // and close.
                QueuedActionHandler.QueueUIAction(() =>
                {
                    preparePopup(parentWindow);
                    bindingAction(false);
                    doShowPopup(position);
                });
            } 
            else
            {
                preparePopup(parentWindow);
                bindingAction(false);
                doShowPopup(position);
            }
        }

        private void doShowPopup(Point position, bool isFakeShow = false)
        {
            PopupWindowIsOpen = true;

            int topY = position.Y + 15;
            var workingTop = Screen.FromPoint(position).Bounds.Top;
            var popupWindow = _cachedPopupWindowContainer.CurrentWindow;
            // Keeps a 60-pixel margin above the bottom of the working area, shifted by the
            // screen's top so screens not starting at Y 0 work too.
            var workingBottom = Screen.GetWorkingArea(popupWindow).Height - 60 + workingTop;

            // Example: point Y 900, window 300 high, working area 1040 high, screen top 0:
            // workingBottom is 980, 915 plus 300 passes it, so topY becomes 680.
            if (topY + popupWindow.Height > workingBottom)
            {
                topY = workingBottom - popupWindow.Height;
            }

            PopupShower.SetupAndShow(position, popupWindow, topY, isFakeShow: isFakeShow);

            _popupIsOpen = true;
        }

        public void ClosePopup()
        {
            if (_popupIsOpen)
            {
                _cachedPopupWindowContainer.CurrentWindow.Hide();

                PopupWindowIsOpen = false;

                _popupIsOpen = false;
            }
        }
    }
}

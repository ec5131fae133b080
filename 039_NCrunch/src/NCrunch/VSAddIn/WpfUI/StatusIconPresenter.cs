/*
 * Shows a status bar icon whose image is drawn from the current StatusIconState and a spin step.
 * The first `UpdateIconState` call asks the host for a container. The host callback builds the
 * Image and a coalescing dispatcher action that re-renders it. It then starts a five-second timer
 * that re-renders up to ten times so the icon's position can settle. While the state has spinner
 * colours, a 100 ms timer advances the spin step and requests renders. Timer, state and disposal
 * changes are guarded by `_timerLockHandle`, and dispatcher shutdown disposes the presenter.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.UI;
using nCrunch.VSAddIn.UI;
using ITimer = nCrunch.Common.ITimer;

namespace nCrunch.VSAddIn.WpfUI
{
    public class StatusIconPresenter : IDisposable
    {
        public double DrawingHeight { get; set; } = -1;
        protected System.Windows.Controls.Image _icon;

        private readonly object _timerLockHandle = new object();
        /// <summary>
        /// Counts the remaining ticks of the initial update timer; `StopSpinning` sets it to 0, so
        /// that timer cannot be started again.
        /// </summary>
        private int _numberOfInitialTriesToPositionTheIcon = 10;
        private ITimer _spinTimer;
        private double _spinStep;
        private readonly StatusIconDrawer _drawer;
        private readonly IStatusIconRenderer _host;
        private readonly ITimer _initialUpdateTimer;
        protected bool _iconVisible;
        /// <summary>
        /// Written under the lock but read outside it by `createDrawing` on the dispatcher thread.
        /// </summary>
        protected volatile StatusIconState _iconState;
        private readonly bool _allowFirstUseNotification;
        /// <summary>
        /// Null until the host callback runs, so `updateIcon` does nothing before then.
        /// </summary>
        CoalescingDispatcherAction _refreshAction;
        bool _disposed;
        /// <summary>
        /// Set under the lock so that concurrent first updates call `createIcon` only once; it is
        /// reset if `createIcon` throws, so a later update retries.
        /// </summary>
        bool _iconRequested;
        /// <summary>
        /// Keeps the initial timer to a single start, whether it is started here or from the host
        /// callback.
        /// </summary>
        bool _initialUpdateTimerStarted;

        public StatusIconPresenter(IStatusIconRenderer host, bool allowFirstUseNotification)
        {
            _host = host;
            _drawer = new StatusIconDrawer();
            _allowFirstUseNotification = allowFirstUseNotification;
            _initialUpdateTimer = nCrunch.Common.ServiceLocator.Get<ITimerFactory>().CreateTimer(
                TimeSpan.FromSeconds(5),
                initialIconUpdater);
        }

        public void UpdateIconState(StatusIconState statusIconState)
        {
            bool requestIcon;
            lock (_timerLockHandle)
            {
                if (_disposed)
                    return;

                _iconState = statusIconState;
                requestIcon = _icon == null && !_iconRequested;
                if (requestIcon)
                    _iconRequested = true;
            }

            // The icon is built inside the host callback, so _icon may still be null once
            // createIcon returns; the timer starts here only if it now exists, else in the callback.
            if (_icon == null)
            {
                if (requestIcon)
                {
                    try
                    {
                        createIcon();
                    }
                    catch
                    {
                        // A host that fails (its status bar not found yet, say) is asked again on
                        // the next update.
                        lock (_timerLockHandle)
                            _iconRequested = false;
                        throw;
                    }
                }

                startInitialUpdateTimer();
            }
            else
                updateIcon();
        }

        /// <summary>
        /// Clears the state, stops both timers and zeroes the retry count inside the lock, then
        /// passes through `UpdateIconState` so the empty icon is rendered, or requested if none
        /// exists yet.
        /// </summary>
        public void StopSpinning()
        {
            lock (_timerLockHandle)
            {
                _iconState = StatusIconState.Empty;
                ensureTimerIsStopped();
                _initialUpdateTimer.Stop();
                _numberOfInitialTriesToPositionTheIcon = 0;
            }
            UpdateIconState(StatusIconState.Empty);
        }

        private void startInitialUpdateTimer()
        {
            lock (_timerLockHandle)
            {
                if (!_disposed && _icon != null && !_initialUpdateTimerStarted && _numberOfInitialTriesToPositionTheIcon > 0)
                {
                    _initialUpdateTimerStarted = true;
                    _initialUpdateTimer.Start();
                }
            }
        }

        /// <summary>
        /// Runs on each five-second tick. With 10 tries, the tenth tick decrements the count to 0
        /// and stops the timer, but still renders once.
        /// </summary>
        private void initialIconUpdater()
        {
            lock (_timerLockHandle)
            {
                if (_disposed || _icon == null || _numberOfInitialTriesToPositionTheIcon <= 0)
                    return;

                if (--_numberOfInitialTriesToPositionTheIcon == 0)
                    _initialUpdateTimer.Stop();

                updateIcon();
            }
        }

        /// <summary>
        /// Callers hold the lock. `timer` is set to null first because the lambda captures it
        /// before it is assigned. Because the lambda captures the timer, `spinIcon` can ignore
        /// ticks from a timer that has since been stopped or replaced.
        /// </summary>
        private void ensureTimerIsStarted()
        {
            ITimer timer;
            if (_spinTimer == null && !_disposed)
            {
                timer = null;

                timer = nCrunch.Common.ServiceLocator.Get<ITimerFactory>().CreateTimer(
                    TimeSpan.FromMilliseconds(100),
                    () => { spinIcon(timer); });

                _spinTimer = timer;
                timer.Start();
            }
        }

        private void ensureTimerIsStopped()
        {
            if (_spinTimer != null)
            {
                _spinTimer.Stop();
                _spinTimer = null;
            }
        }

        /// <summary>
        /// Called after each render and from the host callback, so spinning starts or stops as soon
        /// as the new state is drawn.
        /// </summary>
        protected void checkIfIconShouldSpin()
        {
            lock (_timerLockHandle)
            {
                if (_iconState.SpinnerColors.Length > 0 && !_disposed)
                    ensureTimerIsStarted();
                else
                    ensureTimerIsStopped();
            }
        }

        /// <summary>
        /// Each 100 ms tick adds 5 to the step and only requests a render, so ticks that arrive
        /// while a render is pending can be merged by the dispatcher action.
        /// </summary>
        private void spinIcon(ITimer timer)
        {
            lock (_timerLockHandle)
            {
                if (_disposed)
                    return;

                if (!ReferenceEquals(timer, _spinTimer))
                    return;

                _spinStep += 5;
                updateIcon();
            }
        }

        /// <summary>
        /// Safe to call from timer threads: it only hands work to the action bound to the icon's
        /// dispatcher.
        /// </summary>
        protected void updateIcon()
        {
            _refreshAction?.Request();
        }

        /// <summary>
        /// Re-fixes the dock panel, rebuilds the image and sizes the control to it, then re-checks
        /// spinning. The first render raises the first-use notification once, when allowed.
        /// </summary>
        protected virtual void renderIcon()
        {
            _host.FixInnerStatusBarDockPanelPosition();
            _icon.Source = createDrawing();
            _icon.Width = _icon.Source.Width;
            _icon.Height = _icon.Source.Height;
            checkIfIconShouldSpin();

            if (!_iconVisible && _allowFirstUseNotification)
            {
                _iconVisible = true;
                FirstUseNotification.Show();
            }
        }

        protected virtual void createIcon()
        {
            _host.AddStatusIconContainer((areaHeight) =>
            {
                // The first area height the host reports fixes the drawing height, unless one was
                // already set to a non-negative value.
                if (DrawingHeight < 0)
                    DrawingHeight = areaHeight;

                var drawingImage = createDrawing();

                _icon = new System.Windows.Controls.Image { Source = drawingImage, Width = drawingImage.Width, Height = drawingImage.Height, Cursor = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Stretch = System.Windows.Media.Stretch.None
                };

                PrepareIcon();

                // Rendering errors are logged, not thrown, so one failed frame does not break the
                // dispatcher loop.
                _refreshAction = new CoalescingDispatcherAction(_icon.Dispatcher, () =>
                {
                    try
                    {
                        renderIcon();
                    }
                    catch (Exception exception)
                    {
                        nCrunch.Common.ServiceLocator.Get<IErrorHandler>().LogException(exception);
                    }
                });

                // Dispatcher shutdown disposes the presenter, which stops its timers.
                _icon.Dispatcher.ShutdownStarted += dispatcherShutdownStarted;

                checkIfIconShouldSpin();
                startInitialUpdateTimer();

                return _icon;
            });
        }

        private void dispatcherShutdownStarted(object sender, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Repeated calls return early. The shutdown handler is removed after the lock is released.
        /// </summary>
        public void Dispose()
        {
            lock (_timerLockHandle)
            {
                if (_disposed)
                    return;

                _disposed = true;
                ensureTimerIsStopped();
                _initialUpdateTimer.Stop();
                _refreshAction?.Dispose();
            }
            if (_icon != null)
                _icon.Dispatcher.ShutdownStarted -= dispatcherShutdownStarted;
        }

        protected virtual void PrepareIcon()
        {
            
        }

        /// <summary>
        /// Copies the step under the lock because `spinIcon` changes it from the timer thread.
        /// </summary>
        protected DrawingImage createDrawing()
        {
            double step;
            lock (_timerLockHandle)
            {
                step = _spinStep;
            }
            return _drawer.CreateDrawing(_iconState, step, DrawingHeight);
        }
    }
}

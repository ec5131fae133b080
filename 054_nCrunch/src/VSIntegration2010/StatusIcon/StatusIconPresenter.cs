/*
 * Hosts the animated status icon in the IDE status bar and keeps it in step with
 * StatusIconUpdatedEvent messages. The first event stores the specification and adds the bar item
 * with its Image. Later events store the new specification and queue a redraw on the image's
 * dispatcher. While the specification has spinner colours, a 100 ms timer advances a locked spin
 * value and redraws, and each redraw checks again whether the timer should run. Hovering shows a
 * tooltip and hand cursor, and a left press opens the tests window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using nCrunch.Common;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSIntegration2010.StatusIcon
{
	public class StatusIconPresenter
	{
        private Image _target;
        private DispatcherTimer _dispatcherTimer;
        /// <summary>
        /// A negative value means not yet measured. It is set once from the status bar panel height
        /// and then used as the icon diameter.
        /// </summary>
        private double _spinSteps = -1;
        private readonly object _spinStateLock = new object();
        /// <summary>
        /// Grows by 10 per timer tick without bound and is passed to the drawer as the spin step.
        /// </summary>
        private double _spinState;
		private volatile StatusIconSpecification _specification;
        private readonly StatusIconDrawer _statusBarIconDrawer;
        private ToolTip _toolTipControl;
        private DispatcherTimer _tooltipCloseTimer;
        private bool _toolTipIsOpen;

		public StatusIconPresenter()
		{
			// A null target means the bar item is not built yet, so the handler creates it; once
			// it exists, events only queue a redraw.
			EventRouter.SubscribeTo<StatusIconUpdatedEvent>(e =>
			                                              	{
			                                              		_specification = e.Specification;

																if (_target != null)
																	UpdateIconFromAnyThread();
                                                                else
                                                                    CreateStatusIcon();
			                                              	}, EventSubscriptionThread.UI, null, 200);

		    _statusBarIconDrawer = new StatusIconDrawer();
		}

		private void StartTimer()
		{
            // A null timer means it is not running, so repeated calls keep a single timer. It
            // needs _target set, because it ticks on the image's dispatcher.
            if (_dispatcherTimer == null)
            {
                _dispatcherTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, (e, a) =>
                {
                    // Each tick is 100 ms apart and adds 10, so the spin value rises by about 100
                    // per second.
                    lock (_spinStateLock) _spinState += 10;

                    UpdateIconFromAnyThread();
                }, _target.Dispatcher);
                _dispatcherTimer.Start();
            }
		}

        private void StopTimer()
        {
            if (_dispatcherTimer != null)
            {
                _dispatcherTimer.Stop();
                // Clearing the reference lets the next StartTimer call create a fresh timer.
                _dispatcherTimer = null;
            }
        }

        private void SpecificationUpdated()
        {
            // The animation runs exactly while the specification has at least one spinner colour;
            // a null array would throw here.
            if (_specification.SpinnerColors.Length > 0)
            {
                StartTimer();
            }
            else
            {
                StopTimer();
            }
        }

        private void UpdateIconFromAnyThread()
        {
            // Posts UpdateIcon to the image's dispatcher, so _target must already exist.
            _target.Dispatcher.InvokeASync(UpdateIcon);
        }

        private void CreateStatusIcon()
	    {
	        var statusBarService = ServiceLocator.Get<IVsStatusBar>();

	        statusBarService.AddStatusBarItem(dockPanel =>
	        {
                // The panel height is captured only the first time the callback runs.
                if (_spinSteps < 0)
                    _spinSteps = dockPanel.ActualHeight;

	            _toolTipControl = new ToolTip();

	            var icon = CreateIconDrawingImage();

	            _target = new Image();

	            _target.ToolTip = _toolTipControl;
	            _target.Source = icon;
                _target.Cursor = Cursors.Hand;

	            _target.HorizontalAlignment = HorizontalAlignment.Right;
                // Stretch.None keeps the drawing at its own size, which is the panel height used
                // as the diameter.
                _target.Stretch = Stretch.None;

	            var barItem = new StatusBarItem(_target);

                barItem.MouseEnter += (sender, args) =>
                                        {
                                            _toolTipControl.Content = _specification.DefaultToolTip;
                                            _toolTipControl.IsOpen = _toolTipIsOpen = true;
                                            
                                            // Mouse.OverrideCursor acts application-wide, so it is
                                            // set on enter and cleared on leave through queued UI
                                            // actions.
                                            QueuedActionHandler.QueueUIAction(OverrideMouseCursorToHand);
                                        };
				barItem.MouseLeave += CloseStatusToolTip;
				barItem.MouseDown += (s, a) =>
										{
											if (a.LeftButton == MouseButtonState.Pressed)
                                                TestsWindow.ShowAndFocus();
										};

                // When this timer ticks, it closes the tooltip only if the mouse has left the
                // item, then stops itself.
                _tooltipCloseTimer = new DispatcherTimer(TimeSpan.FromSeconds(4), DispatcherPriority.Normal,
                    (sender, args) =>
                    {
                        if (!_toolTipIsOpen)
                            _toolTipControl.IsOpen = false;

                        _tooltipCloseTimer.Stop();
                    }, _target.Dispatcher);

	            // Starts the spin timer at once if the first specification already has spinner
	            // colours.
	            SpecificationUpdated();

	            return barItem;
	        });
	    }

	    private void CloseStatusToolTip(object sender, MouseEventArgs e)
	    {
            _toolTipControl.IsOpen = _toolTipIsOpen = false;

            QueuedActionHandler.QueueUIAction(OverrideMouseCursorToStandard);
	    }

	    private DrawingImage CreateIconDrawingImage()
	    {
	        double spinState;

	        // The timer adds to the spin value under the same lock, so this read is a consistent
	        // snapshot.
	        lock (_spinStateLock)
	        {
	            spinState = _spinState;
	        }

	        return _statusBarIconDrawer.CreateDrawing(_specification, spinState, _spinSteps);
	    }

	    private void UpdateIcon()
	    {
            // A new image is built on every update and tick; only the text layer comes from the
            // drawer's cache.
            _target.Source = CreateIconDrawingImage();

            // Keeps an open tooltip's text in step with the latest specification.
            if (_toolTipIsOpen)
                _toolTipControl.Content = _specification.DefaultToolTip;

            SpecificationUpdated();
	    }

        private static void OverrideMouseCursorToStandard()
        {
            Mouse.OverrideCursor = null;
        }

        private static void OverrideMouseCursorToHand()
        {
            Mouse.OverrideCursor = Cursors.Hand;
        }
	}
}

/*
 * Draws and animates an engine-state icon in the Visual Studio status bar, shows a details window
 * on hover or left click, and shows the Visual Studio popup menu on right click. Each
 * EngineStateUpdatedEvent stores the latest summary. The first one has the host build and insert
 * the image; later ones redraw it, and a five-second timer keeps redrawing for a while after the
 * icon appears. Every redraw is queued on the image's dispatcher, where the drawer renders the
 * summary at the current angle and a 100 ms spin timer is started or stopped to match the
 * summary's spinner colours. Mouse handlers queue window and menu actions as UI actions and share
 * the window's open flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using nCrunch.Client.UI;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.StatusIcon;
using Image = System.Windows.Controls.Image;

namespace nCrunch.VSAddIn.WpfUI
{
    public class StatusIconPresenter
    {
        // StatusIconPresenter contains all logic in presentation of the status icon

        private Image image;
        private DispatcherTimer spinTimer;
        private double angle;
        /// <summary>
        /// Written by the event handler and read when drawing and when deciding whether to spin;
        /// volatile so reads on the dispatcher see the latest summary.
        /// </summary>
        private volatile EngineStateSummary engineStateSummary;
        private readonly StatusIconDrawer drawer;
        /// <summary>
        /// Guards angle, which the spin tick advances while drawing reads it.
        /// </summary>
        private readonly object angleLock = new object();
        private readonly IStatusIconRenderer host;
        private readonly StatusIconWindow statusIconWindow;
        private bool statusIconWindowIsOpen;
        /// <summary>
        /// -1 marks the size as unset; CreateNewImage sets it once from the first status bar height
        /// and nothing here changes it afterwards.
        /// </summary>
        private double iconSize = -1;
        /// <summary>
        /// The summary the details window is filled with when it opens.
        /// </summary>
        private EngineStateSummary lastEngineStateUpdatedEvent;
        private readonly System.Windows.Forms.Timer updatingTimeStampTimer;
        private readonly IVsMenu visualStudioMenu;
        /// <summary>
        /// Redraw budget for the five-second timer; see the tick handler for how it runs down.
        /// </summary>
        private int updatingTimeStampsCounter = 10;
        private bool hasPublished;

        public StatusIconPresenter(IStatusIconRenderer host)
        {
            this.host = host;

            // Each engine state update arrives on the UI thread and drives icon creation and
            // redraws.
            EventRouter
                .SubscribeTo<EngineStateUpdatedEvent>(ChangeIconWithEngineStateUpdate, EventSubscriptionThread.UI, null, 200);

            this.drawer = new StatusIconDrawer();
            this.statusIconWindow = new StatusIconWindow();
            updatingTimeStampTimer = new System.Windows.Forms.Timer { Interval = (int)new TimeSpan(0, 0, 0, 5).TotalMilliseconds };
            // Ticks go to the EventArgs overload, which redraws with the stored summary rather
            // than a new one.
            updatingTimeStampTimer.Tick += ChangeIconWithEngineStateUpdate;
            visualStudioMenu = ServiceLocator.Get<IVsMenu>();
        }

        private void ChangeIconWithEngineStateUpdate(EngineStateUpdatedEvent d)
        {
            engineStateSummary = d.StateSummary;
            // The first update finds no image, so the host builds and inserts it and the periodic
            // redraw timer starts; later updates only redraw.
            if (image == null)
            {
                EnsureStatusIconHasBeenAdded();
                updatingTimeStampTimer.Start();
            }
            else
                RedrawUI();
            // An open window is refreshed in place; a closed one picks up
            // lastEngineStateUpdatedEvent when it next opens.
            if (statusIconWindowIsOpen)
                statusIconWindow.ApplyEngineState(d.StateSummary);
            lastEngineStateUpdatedEvent = d.StateSummary;
        }

        private void ChangeIconWithEngineStateUpdate(object d, EventArgs e)
        {
            if (image == null)
                return;
            // Post-decrement: ticks that see the counter at 10 down to 1 only redraw, and the tick
            // that sees 0 stops the timer but still redraws, so there are 11 timed redraws about
            // 55 seconds in total.
            if (updatingTimeStampsCounter-- <= 0)
                updatingTimeStampTimer.Stop();
            RedrawUI();
        }

        private void StartTimer()
        {
            // At most one spin timer exists, ticking every 100 ms at background priority on the
            // image's dispatcher, so calling this on every redraw never stacks timers.
            if (spinTimer == null)
            {
                spinTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, OnSpinTimerElapsed, image.Dispatcher);
                spinTimer.Start();
            }
        }

        private void StopTimer()
        {
            if (spinTimer != null)
            {
                spinTimer.Stop();
                // Cleared so a later StartTimer builds a fresh timer.
                spinTimer = null;
            }
        }

        private void StartOrStopTimer()
        {
            // An empty SpinnerColors array means nothing to animate; any colours keep the spinner
            // running.
            if (engineStateSummary.SpinnerColors.Length == 0)
                StopTimer();
            else
                StartTimer();
        }

        private void OnSpinTimerElapsed(object d, EventArgs e)
        {
            lock (angleLock)
            {
                // Adds 10 per 100 ms tick; the value goes straight to the drawer and is not
                // wrapped here.
                angle = angle + 10;
            }
            RedrawUI();
        }

        private void RedrawUI()
        {
            // Each redraw first lets the host move its panel back into place if something
            // displaced it.
            host.FixInnerStatusBarDockPanelPosition();
            // The actual drawing happens later on the image's dispatcher, not before this method
            // returns.
            image.Dispatcher.InvokeASync(UpdateSpinnerImage);
            if (!hasPublished)
            {
                hasPublished = true;
                FirstUseNotification.Show();
            }
        }

        private void EnsureStatusIconHasBeenAdded()
        {
            host.AddStatusIconContainer(CreateNewImage);
        }

        private void OpenStatusIconWindowWhenMouseMovingOverIcon(object sender, MouseEventArgs e)
        {
            QueuedActionHandler.QueueUIAction(OpenStatusIconWindow);
        }

        private void CloseStatusIconWindowWhenMouseMovingOffIcon(object sender, MouseEventArgs e)
        {
            QueuedActionHandler.QueueUIAction(CloseStatusIconWindowWhenMouseMovingOffIconAndWindow);
        }

        private void OpenStatusIconWindowOrShowVsMenu(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                QueuedActionHandler.QueueUIAction(OpenStatusIconWindow);
            else if (e.RightButton == MouseButtonState.Pressed)
                QueuedActionHandler.QueueUIAction(VsContextMenu);
        }

        private DrawingImage CreateDrawingImage()
        {
            // Copied under the lock so the drawing uses one consistent value while the spin tick
            // may be advancing it.
            double angle;
            lock (angleLock)
            {
                angle = this.angle;
            }
            return drawer.CreateDrawing(engineStateSummary, angle, iconSize);
        }

        private void UpdateSpinnerImage()
        {
            image.Source = (ImageSource)CreateDrawingImage();
            image.Width = image.Source.Width;
            image.Height = image.Source.Height;
            // Re-evaluated after each draw so spinning follows the latest summary.
            StartOrStopTimer();
        }

        private FrameworkElement CreateNewImage(double innerStatusBarActualHeight)
        {
            // Only the first call sets the size, so every later drawing uses the first status bar
            // height.
            if (iconSize < 0)
                iconSize = innerStatusBarActualHeight;
            var initialImage = CreateDrawingImage();

            image = new Image
                    {
                        Source = (ImageSource)initialImage,
                        Width = initialImage.Width,
                        Height = initialImage.Height,
                        Cursor = Cursors.Hand,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Stretch = Stretch.None
                    };

            image.MouseDown += OpenStatusIconWindowOrShowVsMenu;
            image.MouseEnter += OpenStatusIconWindowWhenMouseMovingOverIcon;
            image.MouseLeave += CloseStatusIconWindowWhenMouseMovingOffIcon;
            StartOrStopTimer();
            return image;
        }

        private void CloseStatusIconWindowWhenMouseMovingOffIconAndWindow()
        {
            // The close is queued, so this rechecks that the pointer is not over the icon before
            // hiding.
            if (statusIconWindowIsOpen && !image.IsMouseDirectlyOver)
            {
                statusIconWindowIsOpen = false;
                statusIconWindow.HideWindow();
            }
        }

        private void OpenStatusIconWindow()
        {
            // Skipped while already open or while the Visual Studio popup menu is showing, so the
            // window does not open over the menu.
            if (statusIconWindowIsOpen || visualStudioMenu.IsPopupOpen())
                return;
            statusIconWindowIsOpen = true;
            statusIconWindow.BindToColors();
            statusIconWindow.ApplyEngineState(lastEngineStateUpdatedEvent);
            statusIconWindow.ShowWindow();
        }

        private void VsContextMenu()
        {
            visualStudioMenu.ShowPopUp();
            if (statusIconWindowIsOpen)
            {
                statusIconWindowIsOpen = false;
                statusIconWindow.HideWindow();
            }
        }
    }
}

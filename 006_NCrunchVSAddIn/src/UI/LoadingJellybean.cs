/*
 * Shows a centred panel over a host control, holding a title, a detail line, a WPF status icon and
 * an optional Cancel link, while one progress activity runs. Initialise builds every control and
 * subscribes to routed events, so it must run before anything else. progressUpdated latches onto
 * the first activity whose type is targeted, or onto one set through SetProgressActivityId, and
 * ignores all others. _beanIsShowing records whether the panel is wanted, and alignContent turns
 * that into actual visibility on each resize, update and stop. It hides the panel when the host is
 * too small. Completion, Cancel and Hide all run the onProgressComplete callback.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.WpfUI;
using DockPanel = System.Windows.Controls.DockPanel;

namespace nCrunch.VSAddIn.UI
{
    public class LoadingJellybean : IStatusIconRenderer
    {
        /// <summary>
        /// Panel that draws its own gray outline, except when it sits in a TreeGrid whose
        /// background matches its own.
        /// </summary>
        private class JellybeanPanel : Panel
        {
            public bool ShouldHideBorder
            {
                get
                {
                    // Only a TreeGrid parent can suppress the border; any other parent, or none,
                    // keeps it.
                    var treeGrid = Parent as TreeGrid;
                    // Compares raw ARGB values, because Color equality also compares how the
                    // colour was created, not just its channels.
                    if (treeGrid != null)
                        return treeGrid.BackColor.ToArgb() == BackColor.ToArgb();

                    return false;
                }
            }

            protected override void OnPaint(PaintEventArgs pe)
            {
                if (ShouldHideBorder)
                    return;

                // Width and height are reduced by one so the right and bottom edges fall inside
                // the clip rectangle.
                pe.Graphics.DrawRectangle(
                    Pens.Gray,
                    pe.ClipRectangle.Left,
                    pe.ClipRectangle.Top,
                    pe.ClipRectangle.Width - 1,
                    pe.ClipRectangle.Height - 1);

                base.OnPaint(pe);
            }
        }

        protected Control _hostControl;
        private JellybeanPanel _panel;
        private Label _titleLabel;
        private Label _detailLabel;
        private LinkLabel _cancelLink;
        /// <summary>
        /// Holds the ElementHost returned by createJellyBean; its Height is already scaled.
        /// </summary>
        private Control _bean;
        private Action _onProgressComplete;
        private StatusIconPresenter _presenter;
        private ElementHost _elementHost;
        private DockPanel _innerElementPanel;
        /// <summary>
        /// Whether the panel is wanted; the panel can still stay hidden when the host is too small
        /// for it.
        /// </summary>
        private bool _beanIsShowing;
        private bool _allowCancel;

        private IUIScaling _uiScaling;

        /// <summary>
        /// Read against the host on each use, so it only works once Initialise has set
        /// _hostControl.
        /// </summary>
        public double ScalingFactor => UiScaling.GetScalingFactor(_hostControl);

        /// <summary>
        /// Fetched from the ServiceLocator on first use and cached for later calls.
        /// </summary>
        public IUIScaling UiScaling
        {
            get
            {
                if (_uiScaling == null)
                    _uiScaling = ServiceLocator.Get<IUIScaling>();
                return _uiScaling;
            }
        }

        /// <summary>
        /// Unscaled height of the detail area. It changes the panel height only if set before
        /// Initialise, which sizes the panel once; alignContent reads it on every layout.
        /// </summary>
        public int TaskSectionHeight { get; set; }

        public LoadingJellybean()
        {
            TaskSectionHeight = 60;
        }

        /// <summary>
        /// With no targeted activity types, only an ID given to SetProgressActivityId is ever
        /// tracked.
        /// </summary>
        public void Initialise(Control hostControl, bool allowCancel, Action onProgressComplete, params ProgressActivityType[] targetedActivityTypes)
        {
            _allowCancel = allowCancel;
            _hostControl = hostControl;
            _targetedActivityTypes = targetedActivityTypes;
            _onProgressComplete = onProgressComplete;

            var backgroundColor = getBackColor();
            var foreColor = getForeColor();

            _titleLabel = new Label
            {
                BackColor = backgroundColor,
                ForeColor = foreColor,
                Width = Scale(250),
                TextAlign = ContentAlignment.TopCenter,
                Font = new Font("Arial", 9, FontStyle.Bold)
            };

            _detailLabel = new Label
            {
                BackColor = backgroundColor,
                ForeColor = foreColor,
                Width = Scale(250),
                TextAlign = ContentAlignment.TopCenter,
                Font = new Font("Arial", 8.25F)
            };

            _bean = createJellyBean();

            // Unscaled extra height for the margins and Cancel link. At 100% with the cancel link,
            // the panel is 60 + 30 + 70 = 160 high.
            var cancelLinkHeight = (allowCancel) ? 70 : 50;

            // Starts hidden; only alignContent decides when it fits and may be shown.
            _panel = new JellybeanPanel
            {
                BackColor = backgroundColor,
                Width = Scale(260),
                Height = Scale(TaskSectionHeight + _bean.Height + cancelLinkHeight),
                Visible = false
            };

            if (allowCancel)
            {
                _cancelLink = new LinkLabel
                {
                    BackColor = backgroundColor,
                    ForeColor = foreColor,
                    Width = Scale(250),
                    TextAlign = ContentAlignment.TopCenter,
                    Font = new Font("Arial", 8.25F),
                    Text = "Cancel"
                };

                _cancelLink.Click += cancelLink_Click;
                _panel.Controls.Add(_cancelLink);
                _cancelLink.Parent = _panel;
            }

            _panel.Controls.Add(_titleLabel);
            _panel.Controls.Add(_detailLabel);
            _panel.Controls.Add(_bean);

            _titleLabel.Parent = _detailLabel.Parent = _panel;
            _bean.Parent = _panel;

            // Every host resize re-centres the panel and checks whether it still fits.
            _hostControl.Resize += hostControl_Resize;

            var treeGrid = _hostControl as TreeGrid;
            if (treeGrid != null)
                treeGrid.SetJellybeanControl(_panel);

            _panel.Parent = _hostControl;

            // The first layout happens while _beanIsShowing is false, so the panel stays hidden.
            hostControl_Resize(_hostControl, null);

            // Also gives the cancel link its tinted link colours, which the initialiser left at
            // the plain foreground colour.
            bindToColors();

            EventRouter.SubscribeTo<ProgressUpdatedEvent>(progressUpdated);
            EventRouter.SubscribeTo<SystemEnabledEvent>(systemEnabled);
            EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled);
            EventRouter.SubscribeTo<UIColorsChangedEvent>(_ => bindToColors());
        }

        private void cancelLink_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(
                () =>
                {
                    // A cancellation request is published only when an activity is tracked; the
                    // panel is hidden and the callback runs either way.
                    if (_progressActivityId.HasValue)
                        EventRouter.Publish(new RequestCancelledEvent(_progressActivityId.Value));

                    stopReportingProgress();
                });
        }

        private void systemEnabled(SystemEnabledEvent e)
        {
            // Clearing the ID lets the next event of a targeted type be latched.
            _progressActivityId = null;
        }

        /// <summary>
        /// Pins tracking to this ID, so progressUpdated no longer matches on activity type until
        /// the ID is cleared.
        /// </summary>
        public void SetProgressActivityId(Guid progressActivityId)
        {
            _progressActivityId = progressActivityId;
        }

        /// <summary>
        /// When set, the host is resized to the panel and the fit check in alignContent is skipped.
        /// </summary>
        public bool ForceHostSizing { get; set; }

        private void progressUpdated(ProgressUpdatedEvent e)
        {
            // When nothing is tracked, an event whose Type is in _targetedActivityTypes latches
            // its ID and is handled at once; any other event is dropped.
            if (!_progressActivityId.HasValue)
            {
                if (_targetedActivityTypes.Any(a => a == e.Type))
                    _progressActivityId = e.ProgressActivityId;
                else
                    return;
            }

            // After latching, only events carrying the same ID get through, even if other
            // activities share a targeted type.
            if (e.ProgressActivityId != _progressActivityId.Value)
                return;

            if (e.IsComplete)
            {
                _progressActivityId = null;
                stopReportingProgress();
            }
            else
            {
                // A null detail text hides the panel but leaves the ID tracked, so later updates
                // can show it again.
                updateJellybean(e.TitleText, e.DetailText);
                _presenter.UpdateIconState(e.IconState);
            }
        }

        private void engineDisabled(EngineDisabledEvent e)
        {
            // Hides the panel without clearing the tracked ID and without running the completion
            // callback.
            _beanIsShowing = false;
            alignContent();
        }

        /// <summary>
        /// Truncates toward zero: 250 at factor 1.5 gives 375, and 25 at 1.25 gives 31.
        /// </summary>
        public int Scale(int value)
        {
            return (int)(value * ScalingFactor);
        }

        private void bindToColors()
        {
            var backgroundColor = getBackColor();
            _panel.BackColor = backgroundColor;
            _titleLabel.BackColor = _detailLabel.BackColor = backgroundColor;
            _titleLabel.ForeColor = _detailLabel.ForeColor = getForeColor();
            if (_cancelLink != null)
            {
                _cancelLink.BackColor = backgroundColor;
                // Every link state gets the same colour, the current foreground tinted toward blue
                // by 20, so the link keeps one look while clicked or visited.
                _cancelLink.LinkColor = _cancelLink.DisabledLinkColor = _cancelLink.VisitedLinkColor = _cancelLink.ActiveLinkColor = _cancelLink.ForeColor =
                    ServiceLocator.Get<ColorCoordinator>().CurrentForegroundColor.Tint(LightweightColor.Colors.Blue, 20).ToWinformsColor();
            }
        }

        private void hideContent()
        {
            // Acts only on a visible panel, so repeated calls neither invalidate the host nor stop
            // the spinner again.
            if (_panel.Visible)
            {
                _panel.Visible = false;
                _hostControl.Invalidate();
                _presenter.StopSpinning();
            }
        }

        private void hostControl_Resize(object sender, EventArgs e)
        {
            alignContent();
        }

        private void alignContent()
        {
            if (!_beanIsShowing)
            {
                hideContent();
                return;
            }

            if (ForceHostSizing)
            {
                _hostControl.Height = _panel.Height;
                _hostControl.Width = _panel.Width;
            }

            // Centres the panel: a 400x300 host with a 260x160 panel gives Top 70 and Left 70.
            _panel.Top = _hostControl.Height / 2 - _panel.Height / 2;
            _panel.Left = _hostControl.Width / 2 - _panel.Width / 2;

            _detailLabel.Height = Scale(TaskSectionHeight);

            // Stacks from the bottom up. At 100% with the cancel link in a 160-high panel, the
            // link is at 130, the detail at 70, the title at 50 and the bean at 10.
            if (_allowCancel)
            {
                _cancelLink.Height = Scale(20);
                _cancelLink.Top = _panel.Height - _cancelLink.Height - Scale(10);
                _cancelLink.Left = _panel.Width / 2 - _cancelLink.Width / 2;

                _detailLabel.Top = _cancelLink.Top - _detailLabel.Height;
            }
            else
            {
                _detailLabel.Top = _panel.Height - _detailLabel.Height - Scale(10);
            }

            _detailLabel.Left = _panel.Width / 2 - _detailLabel.Width / 2;

            _titleLabel.Height = Scale(20);
            _titleLabel.Top = _detailLabel.Top - _titleLabel.Height;
            _titleLabel.Left = _panel.Width / 2 - _titleLabel.Width / 2;

            _bean.Top = _titleLabel.Top - _bean.Height - Scale(10);
            _bean.Left = _panel.Width / 2 - _bean.Width / 2;

            if (!ForceHostSizing)
            {
                // Needs at least 20 above, 12 below, 10 on the left and 12 on the right. A
                // 160-high panel therefore needs a host at least 200 high; in the 400x300 example,
                // 70 + 160 + 12 = 242 still fits.
                if (_panel.Top < Scale(20) || _panel.Top + _panel.Height + Scale(12) > _hostControl.Height || _panel.Left < Scale(10) || _panel.Left + _panel.Width + Scale(12) > _hostControl.Width)
                {
                    hideContent();
                    return;
                }
            }

            // showContent runs only on the hidden-to-visible change, so an already visible panel
            // is not invalidated again.
            if (!_panel.Visible)
                showContent();
        }

        private void updateJellybean(string beanTitleText, string detailText)
        {
            // A null detail text means hide, not an empty bean.
            if (detailText == null)
            {
                _beanIsShowing = false;
                alignContent();

                return;
            }

            showBean(beanTitleText, detailText);
        }

        private void showBean(string beanTitleText, string beanDetailText)
        {
            _titleLabel.Text = beanTitleText;
            _detailLabel.Text = beanDetailText;

            _beanIsShowing = true;
            alignContent();
        }

        private void showContent()
        {
            // The border style is chosen from ShouldHideBorder each time the panel is shown, so it
            // follows later colour changes.
            if (_panel.ShouldHideBorder)
                _panel.BorderStyle = BorderStyle.None;
            else
                _panel.BorderStyle = BorderStyle.FixedSingle;

            _panel.Visible = true;

            _hostControl.Invalidate();
        }

        public void Hide()
        {
            // Clearing the ID before stopping lets the next targeted activity be latched; the
            // completion callback still runs.
            _progressActivityId = null;

            stopReportingProgress();
        }

        private void stopReportingProgress()
        {
            _beanIsShowing = false;
            alignContent();
            
            // The callback runs even if the panel was never shown.
            if (_onProgressComplete != null)
                _onProgressComplete();
        }

        private Control createJellyBean()
        {
            _innerElementPanel = new DockPanel();

            _elementHost = new ElementHost
            {
                // This weird sizing bizzarness is required because ElementHost scaling seems to be borked. 
                // 30 here should be 29 for the original 100% XAML, but when scaling is applied 29 ends up being too small.
                Width = (int)(30 * ScalingFactor),
                Height = (int)(30 * ScalingFactor),
                Child = _innerElementPanel
            };

            // Built after _innerElementPanel and _elementHost exist, since AddStatusIconContainer
            // writes into both.
            _presenter = new StatusIconPresenter(this, true);

            return _elementHost;
        }

        private Color getBackColor()
        {
            // Converts the coordinator's colour to a WinForms Color through its ARGB value.
            return Color.FromArgb(ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor.ToArgb());
        }

        private Color getForeColor()
        {
            return Color.FromArgb(ServiceLocator.Get<ColorCoordinator>().CurrentForegroundColor.ToArgb());
        }

        private ProgressActivityType[] _targetedActivityTypes;
        private Guid? _progressActivityId;

        /// <summary>
        /// Runs synchronously on the WPF panel's dispatcher. The icon gets a logical size of host
        /// height ÷ factor × 0.9: 30 at 1.0 gives 27, and 45 at 1.5 also gives 27.
        /// </summary>
        public void AddStatusIconContainer(Func<double, System.Windows.FrameworkElement> getStatusIconContainerUsingIconHostThread)
        {
            _innerElementPanel.Dispatcher.InvokeSync(() =>
            {
                // Use the host WinForms controls scaled height as the pre-computed scaled size for the status bar graph. We know this works.
                var statusIcon = getStatusIconContainerUsingIconHostThread(_elementHost.Height / ScalingFactor * 0.9); // Add a little padding on bottom.

                // Docked right and inserted first, so the icon takes the right edge ahead of any
                // existing children.
                DockPanel.SetDock(statusIcon, System.Windows.Controls.Dock.Right);

                _innerElementPanel.Children.Insert(0, statusIcon);

                // The panel needs to have a width otherwise anything that relies on actual width size will end up with a container
                // of 0 width.
                _innerElementPanel.Width = statusIcon.Width;
                _innerElementPanel.Height = statusIcon.Height;
            });
        }

        public void FixInnerStatusBarDockPanelPosition()
        {
        }
    }
}

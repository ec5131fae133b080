/*
 * Abstract base that overlays a progress panel in the middle of a TreeGrid while initialisation
 * tasks report messages. Initialise must run first: it builds a hidden panel holding a label and a
 * subclass-supplied jellybean control, hands the panel to the host, hooks host resizing, starts an
 * InitialisationTaskTracker that feeds UpdateProgressLabel, and subscribes to EngineDisabledEvent.
 * A non-null message sets the wanted state to shown, while a null message or a disabled engine
 * sets it to hidden. UpdateProgressOverlay is the one place that turns that state into layout and
 * actual visibility, and it hides the panel whenever the host is too small to fit it with margins.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Initialisation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI
{
    public abstract partial class LoadingJellybean
    {
        /// <summary>
        /// Assigned only by Initialise; every other member assumes it is already set.
        /// </summary>
        protected TreeGrid _hostControl;

        private JellybeanPanel _mainJellybeanPanel;
        private Label _progressLabel;
        private Control _jellyBeanControl;
        /// <summary>
        /// The wanted state, not the actual one: the panel can stay hidden while this is true if
        /// the host has no room for it.
        /// </summary>
        private bool _progressPanelVisible;
        private InitialisationTaskTracker _taskTracker;

        protected abstract Control CreateJellyBean();
        protected abstract Color GetBackColor();
        protected abstract Color GetForeColor();

        /// <summary>
        /// Read on every call, so each Scale call uses the host's current factor.
        /// </summary>
        public double ScalingFactor
        {
            get
            {
                return UiScaling.GetScalingFactor(_hostControl);
            }
        }

        private IUIScaling _uiScaling;
        public IUIScaling UiScaling
        {
            get
            {
                // The service is looked up on first access and then reused from the field.
                return _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>());
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Styling")]
        public virtual void Initialise(TreeGrid hostControl)
        {
            _hostControl = hostControl;

            var backColor = GetBackColor();
            var foreColor = GetForeColor();

            // Width scales with the host, e.g. a factor of 1.5 gives (int)(250 * 1.5) = 375.
            _progressLabel = new Label
            {
                BackColor = backColor,
                ForeColor = foreColor,
                Width = Scale(250),
                TextAlign = ContentAlignment.TopCenter,
                Font = new Font("Segoe UI", 8.25f)
            };

            _jellyBeanControl = CreateJellyBean();

            // The jellybean's own height is added before scaling, e.g. height 40 at factor 1.25
            // gives (int)(130 * 1.25) = 162.
            _mainJellybeanPanel = new JellybeanPanel
            {
                BackColor = backColor,
                Width = Scale(260),
                Height = Scale(90 + _jellyBeanControl.Height),
                Visible = false
            };
            _mainJellybeanPanel.Controls.Add(_progressLabel);
            _mainJellybeanPanel.Controls.Add(_jellyBeanControl);
            _progressLabel.Parent = _mainJellybeanPanel;
            _jellyBeanControl.Parent = _mainJellybeanPanel;

            _hostControl.Resize += HostControlResize;
            _hostControl.SetJellybeanControl(_mainJellybeanPanel);
            _mainJellybeanPanel.Parent = _hostControl;

            // Runs the layout once straight away; the wanted state is still false here, so this
            // keeps the panel hidden.
            HostControlResize(_hostControl, null);

            // The tracker reports progress through UpdateProgressLabel, where a null message means
            // there is nothing left to show.
            _taskTracker = new InitialisationTaskTracker(UpdateProgressLabel);
            EventRouter.SubscribeTo<EngineDisabledEvent>(EngineDisabled);
        }

        private void EngineDisabled(EngineDisabledEvent e)
        {
            // Hides the overlay whatever message was last shown, until another message arrives.
            _progressPanelVisible = false;
            UpdateProgressOverlay();
        }

        private int Scale(int size)
        {
            // The cast truncates toward zero, so 75 at factor 1.25 (93.75) becomes 93.
            return (int)(size * ScalingFactor);
        }

        public void RefreshColors()
        {
            var backColor = GetBackColor();

            _mainJellybeanPanel.BackColor = backColor;
            _progressLabel.BackColor = backColor;
            _progressLabel.ForeColor = GetForeColor();
        }

        private void HideProgressOverlayPanel()
        {
            // Only an actual change of visibility invalidates the host, so repeated hides cause no
            // extra repaints.
            if (_mainJellybeanPanel.Visible)
            {
                _mainJellybeanPanel.Visible = false;
                // Invalidating the host makes it repaint the area the panel used to cover.
                _hostControl.Invalidate();
            }
        }

        private void HostControlResize(object sender, System.EventArgs e)
        {
            UpdateProgressOverlay();
        }

        private void UpdateProgressOverlay()
        {
            if (!_progressPanelVisible)
            {
                HideProgressOverlayPanel();
                return;
            }

            // Centers the panel in the host, e.g. a 400x300 host and a 260x150 panel give Top 75
            // and Left 70.
            _mainJellybeanPanel.Top = _hostControl.Height / 2 - _mainJellybeanPanel.Height / 2;
            _mainJellybeanPanel.Left = _hostControl.Width / 2 - _mainJellybeanPanel.Width / 2;

            _progressLabel.Height = Scale(60);
            // Puts the label's bottom 10 scaled pixels above the panel's bottom, e.g. panel height
            // 150 at factor 1 gives label Top 150 - 60 - 10 = 80.
            _progressLabel.Top = _mainJellybeanPanel.Height - _progressLabel.Height - Scale(10);
            _progressLabel.Left = _mainJellybeanPanel.Width / 2 - _progressLabel.Width / 2;

            // Stacks the jellybean 10 scaled pixels above the label and centers it horizontally in
            // the panel.
            _jellyBeanControl.Top = _progressLabel.Top - _jellyBeanControl.Height - Scale(10);
            _jellyBeanControl.Left = _mainJellybeanPanel.Width / 2 - _jellyBeanControl.Width / 2;

            // The panel must keep at least 20 pixels above it, 12 below, 10 to the left and 12 to
            // the right (all scaled), otherwise it is hidden; at factor 1, a 150-high panel
            // centered in a 190-high host gives Top 20 and a bottom of 182, which fits.
            if (_mainJellybeanPanel.Top < Scale(20) ||
                _mainJellybeanPanel.Top + _mainJellybeanPanel.Height + Scale(12) > _hostControl.Height ||
                _mainJellybeanPanel.Left < Scale(10) ||
                _mainJellybeanPanel.Left + _mainJellybeanPanel.Width + Scale(12) > _hostControl.Width)
            {
                HideProgressOverlayPanel();
                return;
            }

            // Showing only from the hidden state avoids setting the border style again and
            // repainting on every resize.
            if (!_mainJellybeanPanel.Visible)
                ShowProgressOverlayPanel();
        }

        private void UpdateProgressLabel(string message)
        {
            // A null message ends the overlay instead of being shown as text.
            if (message == null)
            {
                _progressPanelVisible = false;
                UpdateProgressOverlay();
                return;
            }

            ShowProgressOverlay(message);
        }

        private void ShowProgressOverlay(string message)
        {
            _progressLabel.Text = message;
            _progressPanelVisible = true;
            UpdateProgressOverlay();
        }

        private void ShowProgressOverlayPanel()
        {
            // The border style is picked when the panel is shown, and OnPaint checks the same
            // condition to decide whether to draw its own outline.
            if (_mainJellybeanPanel.IsFurtherFromTopThanMiddle())
                _mainJellybeanPanel.BorderStyle = BorderStyle.None;
            else
                _mainJellybeanPanel.BorderStyle = BorderStyle.FixedSingle;

            _mainJellybeanPanel.Visible = true;
            _hostControl.Invalidate();
        }

        private sealed partial class JellybeanPanel : Panel
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                // Under the same condition where ShowProgressOverlayPanel removes the border, both
                // the gray outline and the base painting are skipped.
                if (IsFurtherFromTopThanMiddle())
                    return;
                
                var pen = Pens.Gray;
                // The width and height are one less so that the right and bottom lines fall inside
                // the clip rectangle.
                e.Graphics.DrawRectangle(pen, e.ClipRectangle.Left, e.ClipRectangle.Top, e.ClipRectangle.Width - 1, e.ClipRectangle.Height - 1);

                base.OnPaint(e);
            }
        }
    }
}

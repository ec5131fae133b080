/*
 * Shows a two-panel status indicator: a clickable label whose text is fitted to its panel, and an
 * image panel, both filled from StatusIndicatorUpdatedEvent messages handled on the UI thread.
 * Initialise resets the window to the "N/A" placeholder, subscribes to updates and applies the
 * theme colors, which are applied again on each UIColorsChangedEvent. Opening the window, resizing
 * it and moving the splitter all run resize, which lays the panels out to the window's shape,
 * refits the label font and publishes the image panel's size. Clicking the label opens the tests
 * window and queues selection of the failing-tests option.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.StatusIndicator;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using nCrunch.Core.Utility;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.StatusIndicator
{
    public class StatusIndicatorWindow : DataAwareWindow<StatusIndicatorSynchroniser>
    {
        private IContainer components;
        private SplitContainer SplitContainer;
        private PictureBox IndicatorImage;
        private Label MainIndicator;
        private ToolTip ToolTip;

        public StatusIndicatorWindow()
        {
            InitializeComponent();
            // The color subscription is made at construction, while the update subscription waits
            // for Initialise.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors(), EventSubscriptionThread.UIThread);
        }

        protected override bool AutoResizeWhenSizeIsWrong
        {
            get { return false; }
        }

        protected override void Initialise()
        {
            base.Initialise();
            ClearData();

            EventRouter.SubscribeTo<StatusIndicatorUpdatedEvent>(indicatorUpdated, EventSubscriptionThread.UIThread);
            bindToColors();
        }

        protected override void ApplySettings()
        {
            base.ApplySettings();

            // The splitter position is kept in client settings, and each splitter move re-runs
            // resize so both panels and the font follow it.
            var splitterDistanceStorage = new SplitterDistanceStorage(SplitContainer, ServiceLocator.Get<ClientSettings>().StatusIndicatorSplitterDistance, 15f);
            splitterDistanceStorage.OnMoveAction = resize;

            resize();
        }

        private void bindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            var foreColor = colorCoordinator.CurrentForegroundColor;
            var backColor = colorCoordinator.CurrentBackgroundColor;

            // Each coordinator color is rebuilt from its ARGB value before assignment.
            BackColor = Color.FromArgb(backColor.ToArgb());
            ForeColor = Color.FromArgb(foreColor.ToArgb());

            MainIndicator.BackColor = BackColor;
            // The container is tinted 10 toward the foreground, so it shows as a band set apart
            // from the plain background.
            SplitContainer.BackColor = Color.FromArgb(backColor.Tint(foreColor, 10).ToArgb());
            IndicatorImage.BackgroundImage = backColor.IsDark ? Resources.gridSquare_dark : Resources.gridSquare;
        }

        public override void OnOpen()
        {
            base.OnOpen();
            resize();
        }

        private void resize()
        {
            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                // A wider-than-tall window puts the panels side by side. For example, the default
                // 426x41 gives a vertical splitter with the label on the left and the image on the
                // right.
                SplitContainer.Orientation = Width > Height ? Orientation.Vertical : Orientation.Horizontal;
                SplitContainer.Height = Height;
                SplitContainer.Width = Width;
                if (SplitContainer.Orientation == Orientation.Horizontal)
                {
                    IndicatorImage.Parent.Width = MainIndicator.Parent.Width = Width;
                }
                else
                {
                    IndicatorImage.Parent.Height = MainIndicator.Parent.Height = Height;
                }

                IndicatorImage.Width = SplitContainer.Panel2.Width;
                IndicatorImage.Height = SplitContainer.Panel2.Height;

                MainIndicator.Width = SplitContainer.Panel1.Width;
                MainIndicator.Height = SplitContainer.Panel1.Height;
                // The image stays hidden until the next update, because indicatorUpdated is the
                // only code that shows it again.
                IndicatorImage.Visible = false;

                MainIndicator.Font = getSizedIndicatorFont();

                // Sends out the image panel's new pixel size.
                EventRouter.Publish(new StatusIndicatorResizedEvent(IndicatorImage.Width, IndicatorImage.Height));
            });
        }

        private void indicatorUpdated(StatusIndicatorUpdatedEvent e)
        {
            // Updates that arrive while the window is closed are dropped, not stored.
            if (!IsOpen)
                return;

            IndicatorImage.Visible = true;
            MainIndicator.Text = e.MainIndicatorText;
            MainIndicator.ForeColor = e.MainIndicatorColor;
            IndicatorImage.Image = e.IndicatorImage;
            // New text can be longer or shorter, so the font is refitted on every update.
            MainIndicator.Font = getSizedIndicatorFont();
            ToolTip.SetToolTip(MainIndicator, e.ToolTip);
            ToolTip.SetToolTip(IndicatorImage, e.IndicatorToolTip);
        }

        public override string Caption
        {
            get { return "NCrunch Risk/Progress"; }
        }

        protected override void ClearData()
        {
            IndicatorImage.Visible = false;
            MainIndicator.Text = "N/A";
            MainIndicator.ForeColor = Color.Blue;
            ToolTip.SetToolTip(MainIndicator, string.Empty);
            ToolTip.SetToolTip(IndicatorImage, string.Empty);
        }

        private void StatusIndicatorWindow_Resize(object sender, EventArgs e)
        {
            // The error handler wraps resize so that a layout failure inside the Resize event goes
            // through it.
            ErrorHandler.DoWithErrorHandling(resize);
        }

        private Font getSizedIndicatorFont()
        {
            var mainText = MainIndicator.Text;
            var imaginaryWidth = (int)(MainIndicator.Width * 0.80); // The main indicator font doesn't always fit right, in which case we just scale it down a bit
            var imaginaryHeight = MainIndicator.Height;

            var bestFont = new Font(MainIndicator.Font.Name, MainIndicator.Font.Size);
            using (var graphics = CreateGraphics())
            {
                // Sizes from 42pt down in 0.5pt steps, and the first size whose measured text fits
                // is returned. For example, a 60px label gives a width limit of 48px. If no size
                // fits, the last one tried (2.5pt) is returned. Only the font name carries over,
                // so the style is regular.
                for (float pointSize = 42; pointSize > 2; pointSize-=0.5f)
                {
                    bestFont = new Font(MainIndicator.Font.Name, pointSize);
                    var measuringResult = graphics.MeasureString(mainText, bestFont);

                    if (measuringResult.Width <= imaginaryWidth && measuringResult.Height <= imaginaryHeight)
                        return bestFont;
                }
            }

            return bestFont;
        }

        private void MainIndicator_Click(object sender, EventArgs e)
        {
            try
            {
                TestsWindow.ShowAndFocus();
                // Queued so that the option is selected after the window is shown, and only if
                // that menu option is registered.
                QueuedActionHandler.QueueUIAction(() =>
                {
                    if (ServiceLocator.Instance.Contains<ShowFailingTestsMenuOption>())
                        ServiceLocator.Get<ShowFailingTestsMenuOption>().EnsureOptionIsSelected();
                }, false);
            }
            catch (Exception ex)
            {    
                // Failures are logged here, so they do not escape the click handler.
                ServiceLocator.Get<IErrorHandler>().LogException(ex);    
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // The container owns the ToolTip, so disposing it releases the tooltip too.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            SplitContainer = new SplitContainer();
            MainIndicator = new Label();
            IndicatorImage = new PictureBox();
            ToolTip = new ToolTip(components);
            SplitContainer.Panel1.SuspendLayout();
            SplitContainer.Panel2.SuspendLayout();
            SplitContainer.SuspendLayout();
            ((ISupportInitialize)IndicatorImage).BeginInit();
            SuspendLayout();
            // 
            // SplitContainer
            // 
            SplitContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            SplitContainer.Location = new Point(0, 0);
            SplitContainer.Name = "SplitContainer";
            SplitContainer.Panel1.Controls.Add(MainIndicator);
            SplitContainer.Panel1.Text = "Panel1";
            SplitContainer.Panel2.Controls.Add(IndicatorImage);
            SplitContainer.Panel2.Text = "Panel2";
            SplitContainer.Size = new Size(426, 41);
            SplitContainer.SplitterDistance = 62;
            SplitContainer.SplitterWidth = 5;
            SplitContainer.TabIndex = 1;
            SplitContainer.Text = "splitContainerControl1";
            // 
            // MainIndicator
            // 
            MainIndicator.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            MainIndicator.Cursor = Cursors.Hand;
            MainIndicator.Font = new Font("Microsoft Sans Serif", 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            MainIndicator.ForeColor = Color.Blue;
            MainIndicator.Location = new Point(0, 0);
            MainIndicator.Name = "MainIndicator";
            MainIndicator.Size = new Size(60, 41);
            MainIndicator.TabIndex = 6;
            MainIndicator.Text = "N/A";
            MainIndicator.TextAlign = ContentAlignment.MiddleCenter;
            MainIndicator.Margin = new Padding(0, 0, 0, 0);
            ToolTip.SetToolTip(MainIndicator, "Tooltip");
            MainIndicator.Click += MainIndicator_Click;
            // 
            // IndicatorImage
            // 
            IndicatorImage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            IndicatorImage.Location = new Point(0, 0);
            IndicatorImage.Name = "IndicatorImage";
            IndicatorImage.Size = new Size(359, 41);
            IndicatorImage.TabIndex = 1;
            IndicatorImage.TabStop = false;
            // 
            // StatusIndicatorWindow
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(SplitContainer);
            MinimumSize = new Size(10, 10);
            Name = "StatusIndicatorWindow";
            Size = new Size(426, 41);
            Resize += StatusIndicatorWindow_Resize;
            SplitContainer.Panel1.ResumeLayout(false);
            SplitContainer.Panel2.ResumeLayout(false);
            SplitContainer.ResumeLayout(false);
            ((ISupportInitialize)IndicatorImage).EndInit();
            ResumeLayout(false);
        }
    }
}

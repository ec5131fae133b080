/*
 * Shows a risk/progress indicator: a text label and an image, held in the two panels of a split
 * container whose orientation follows the window's shape. The constructor subscribes to color
 * changes. Initialise resets the placeholder text, subscribes to StatusIndicatorUpdatedEvent on
 * the UI thread and applies the current colors. Each resize (window resize, splitter move, open,
 * settings applied) lays the panels out again, refits the label font, hides the image and
 * publishes the image area's new size. The image stays hidden until the next update event shows
 * it. Clicking the label opens the tests window and selects the failing-tests option.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.StatusIndicator;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.StatusIndicator
{
    public partial class StatusIndicatorWindow : DataAwareWindow<StatusIndicatorSynchroniser>
    {
        public StatusIndicatorWindow()
        {
            InitializeComponent();

            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors());
        }

        protected override bool AutoResizeWhenSizeIsWrong => false;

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
            
            var storedDistance = ServiceLocator.Get<ClientSettings>().StatusIndicatorSplitterDistance;
            // Moving the splitter calls resize, so the panels, the font and the published image
            // size follow the new split.
            new SplitterDistanceStorage(SplitContainer, storedDistance, 15f) { OnMoveAction = resize };

            resize();
        }

        private void bindToColors()
        {
            var colors = ServiceLocator.Get<ColorCoordinator>();
            var foregroundColor = colors.CurrentForegroundColor;
            var backgroundColor = colors.CurrentBackgroundColor;

            // Colors from the coordinator are turned into System.Drawing.Color values through
            // their ARGB integer.
            BackColor = Color.FromArgb(backgroundColor.ToArgb());
            ForeColor = Color.FromArgb(foregroundColor.ToArgb());
            MainIndicator.BackColor = BackColor;
            // The split container gets the background tinted by the foreground at 10 through Tint,
            // so it differs slightly from the window's own background.
            SplitContainer.BackColor = Color.FromArgb(backgroundColor.Tint(foregroundColor, 10).ToArgb());
            IndicatorImage.BackgroundImage = backgroundColor.IsDark ? Resources.gridSquare_dark : Resources.gridSquare;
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
                // Vertical orientation puts the panels side by side, so a wide window such as
                // 426x41 has the label on the left and the image on the right; a tall one stacks
                // them.
                SplitContainer.Orientation = Width > Height ? Orientation.Vertical : Orientation.Horizontal;
                SplitContainer.Height = Height;
                SplitContainer.Width = Width;

                // Stacked panels each take the full width; side-by-side panels each take the full
                // height.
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

                // The image stays hidden until indicatorUpdated sets it visible again.
                IndicatorImage.Visible = false;

                MainIndicator.Font = getSizedIndicatorFont();

                // The size sent is the image control's size after it has been fitted to its panel.
                EventRouter.Publish(new StatusIndicatorResizedEvent(IndicatorImage.Width, IndicatorImage.Height));
            });
        }

        private void indicatorUpdated(StatusIndicatorUpdatedEvent e)
        {
            // Updates that arrive while the window is closed are dropped.
            if (!IsOpen)
            {
                return;
            }

            IndicatorImage.Visible = true;

            MainIndicator.Text = e.MainIndicatorText;
            MainIndicator.ForeColor = e.MainIndicatorColor;
            IndicatorImage.Image = e.IndicatorImage;
            // The font is refitted because the new text can be longer or shorter than the old.
            MainIndicator.Font = getSizedIndicatorFont();

            ToolTip.SetToolTip(MainIndicator, e.ToolTip);
            ToolTip.SetToolTip(IndicatorImage, e.IndicatorToolTip);
        }

        public override string Caption => "NCrunch Risk/Progress";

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
            // Exceptions from a layout pass go to ErrorHandler instead of escaping the Resize
            // event.
            ErrorHandler.DoWithErrorHandling(resize);
        }

        private Font getSizedIndicatorFont()
        {
            var currentText = MainIndicator.Text;
            // Text may use only 80% of the label's width, so a 60 px label allows 48 px.
            var maxWidth = (int)(MainIndicator.Width*0.8);
            var maxHeight = MainIndicator.Height;

            var sizedFont = new Font(MainIndicator.Font.Name, MainIndicator.Font.Size);

            using (var graphics = CreateGraphics())
            {
                // Sizes are tried from 42pt downward in 0.5pt steps, and the first one that fits
                // both limits is returned. If none fits, the last one tried (2.5pt) is returned.
                for (var size = 42f; size > 2; size -= 0.5f)
                {
                    sizedFont = new Font(MainIndicator.Font.Name, size);
                    var measure = graphics.MeasureString(currentText, sizedFont);

                    if (measure.Width <= maxWidth && measure.Height <= maxHeight)
                    {
                        return sizedFont;
                    }
                }
            }

            return sizedFont;
        }

        private void MainIndicator_Click(object sender, EventArgs e)
        {
            try
            {
                TestsWindow.ShowAndFocus();
                // After the tests window is shown, a queued UI action selects the failing-tests
                // option, but only if that option is registered with the service locator.
                QueuedActionHandler.QueueUIAction(() =>
                {
                    if (ServiceLocator.Instance.Contains<ShowFailingTestsMenuOption>())
                    {
                        ServiceLocator.Get<ShowFailingTestsMenuOption>().EnsureOptionIsSelected();
                    }
                }, false);
            }
            catch (Exception ex)
            {
                // Any exception here is logged instead of leaving the click handler.
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

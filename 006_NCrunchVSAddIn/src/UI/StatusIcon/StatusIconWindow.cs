/*
 * Shows a borderless popup, kept out of the taskbar, with the engine's status: three horizontal
 * bar graphs for test results, processing threads and engine core load, plus labels and
 * mouse-button hints. The constructor builds each graph's section array once and keeps it in a
 * field. Later updates change the Value and Color of those same sections, then call RefreshData on
 * the graph. ApplyEngineState fills the labels and two graphs from an EngineStateSummary, while
 * core load arrives through an event on the UI thread. The window sits at the bottom-right of the
 * main window, moved left while a corner popup is showing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.UI;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.CornerPopupWindow;

namespace nCrunch.VSAddIn.UI.StatusIcon
{
    /// <summary>
    /// Called by its owner to fill the popup with state, to show, place and hide it, and to restyle
    /// it. Show and hide also tell the engine to start or stop sending core-load updates.
    /// </summary>
    public class StatusIconWindow : Form
    {
        /// <summary>
        /// Set from mouseButtonImageList by the constructor, so it refers to the list of the most
        /// recently built window.
        /// </summary>
        public static ImageList GlobalMouseButtonImages;
        /// <summary>
        /// These indices follow the SetKeyName order in InitializeComponent: light and dark images
        /// for each button.
        /// </summary>
        public const int MouseButtonImageIndexLeft = 0;
        public const int MouseButtonImageIndexLeftDark = 1;
        public const int MouseButtonImageIndexRight = 2;
        public const int MouseButtonImageIndexRightDark = 3;

        /// <summary>
        /// Six sections, in this order: build, analysis, test, other users' threads, free
        /// non-fast-lane threads and free fast-lane threads. ApplyEngineState writes them by index.
        /// </summary>
        private readonly PieSection[] _processingThreadSections;
        /// <summary>
        /// Five sections running from currently failing (red) to currently passing (green).
        /// </summary>
        private readonly PieSection[] _testResultsSections;
        /// <summary>
        /// Two sections: load used and its remainder, so their values add up to 100.
        /// </summary>
        private readonly PieSection[] _engineCoreUtilisationSections;

        /// <summary>
        /// PopupWidth and PopupVisible are set by the corner popup events and read only by
        /// setWindowPosition.
        /// </summary>
        private int PopupWidth { get; set; }
        private bool PopupVisible { get; set; }
        /// <summary>
        /// Set by BindToColors and used by ApplyEngineState to reset the failure note. Until
        /// BindToColors runs it holds the default Color.
        /// </summary>
        private Color _foreColor;
        private IUIScaling _uiScaling;
        /// <summary>
        /// Starts at 0 and is stored at the end of each ShowWindow.
        /// </summary>
        private double _previousScalingFactor;

        public StatusIconWindow()
        {
            InitializeComponent();

            GlobalMouseButtonImages = mouseButtonImageList;

            _processingThreadSections = new[]
                                        {
                                            new PieSection(1, new LightweightColor(0xff, 0x00, 0x61, 0xff)),
                                            new PieSection(1, new LightweightColor(0xff, 0x07, 0x41, 0xff)),
                                            new PieSection(1, new LightweightColor(0xff, 0x00, 0x08, 0xff)),
                                            new PieSection(1, LightweightColor.Colors.Black),
                                            new PieSection(1, LightweightColor.Colors.White),
                                            new PieSection(1, new LightweightColor(0xff, 0xcd, 0xcd, 0xcd))
                                        };
            // The array stays in a field so that later updates change these same sections before
            // RefreshData.
            ProcessingThreadsGraph.SetSections(_processingThreadSections);

            _testResultsSections = new[]
                                   {
                                       new PieSection(1, LightweightColor.Colors.Red),
                                       new PieSection(1, LightweightColor.Colors.FadedRed),
                                       new PieSection(1, LightweightColor.Colors.White),
                                       new PieSection(1, LightweightColor.Colors.FadedGreen),
                                       new PieSection(1, LightweightColor.Colors.Green)
                                   };
            TestResultsGraph.SetSections(_testResultsSections);

            _engineCoreUtilisationSections = new[]
                                             {
                                                 new PieSection(1, LightweightColor.Colors.Gray), new PieSection(1, LightweightColor.Colors.White)
                                             };
            EngineCoreUtilisationGraph.SetSections(_engineCoreUtilisationSections);

            // All handlers change controls, so they are delivered on the UI thread.
            EventRouter.SubscribeTo<EngineCoreUtilisationUpdatedEvent>(engineCoreUtilisationUpdated, EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<CornerPopupShownEvent>(cornerPopupShown, EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<CornerPopupHiddenEvent>(cornerPopupHidden, EventSubscriptionThread.UIThread);
        }

        /// <summary>
        /// Moves an already visible window back beside the main window's corner. A hidden window is
        /// placed on its next ShowWindow instead.
        /// </summary>
        private void cornerPopupHidden([NotNull] CornerPopupHiddenEvent obj)
        {
            PopupVisible = false;

            if (Visible)
            {
                var foregroundWindow = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
                setWindowPosition(foregroundWindow, UiScaling.GetScalingFactor(this));
            }
        }

        /// <summary>
        /// Records the popup's width so setWindowPosition can shift this window left past it.
        /// </summary>
        private void cornerPopupShown([NotNull] CornerPopupShownEvent obj)
        {
            PopupVisible = true;
            PopupWidth = obj.WindowWidth;

            if (Visible)
            {
                var foregroundWindow = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
                setWindowPosition(foregroundWindow, UiScaling.GetScalingFactor(this));
            }
        }

        /// <summary>
        /// Looked up once on first use, then cached.
        /// </summary>
        public IUIScaling UiScaling => _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>());

        /// <summary>
        /// Example: 75 gives "75%", sections of 75 (orange) and 25; 95 is red, and 59 is dark gray.
        /// </summary>
        private void engineCoreUtilisationUpdated([NotNull] EngineCoreUtilisationUpdatedEvent e)
        {
            EngineCoreUtilisationSuffix.Text = e.UtilisationPercentage + "%";
            _engineCoreUtilisationSections[0].Value = e.UtilisationPercentage;

            if (e.UtilisationPercentage >= 90)
            {
                _engineCoreUtilisationSections[0].Color = LightweightColor.Colors.Red;
            }
            else if (e.UtilisationPercentage >= 60)
            {
                _engineCoreUtilisationSections[0].Color = LightweightColor.Colors.Orange;
            }
            else
            {
                _engineCoreUtilisationSections[0].Color = LightweightColor.Colors.DarkGray;
            }

            _engineCoreUtilisationSections[1].Value = 100 - e.UtilisationPercentage;

            EngineCoreUtilisationGraph.RefreshData();
        }

        /// <summary>
        /// Each call overwrites every label and every section value of the test and thread graphs,
        /// so values from earlier calls do not linger.
        /// </summary>
        public void ApplyEngineState([NotNull] EngineStateSummary state)
        {
            MessageLabel.Text = state.Message;
            GridServersLabel.Text = state.ActiveGridServers + " / " + state.TotalGridServers;
            TestsInQueueLabel.Text = state.TaskCounts.TestsInQueue.ToString();

            // Counts this user's threads and other users' threads together, e.g. 3 running plus 2
            // for others with a maximum of 8 shows "5 / 8".
            ProcessingThreadsSuffix.Text = (state.TaskCounts.TotalThreadsInProgress + state.TotalThreadsRunningForOtherUsers) + " / " +
                                           state.MaxProcessingThreads;

            ProcessingThreadsNote.Text = state.GetProcessingThreadsNote();
            TestResultsNote1.Text = state.GetTestResultsFailureNote();

            // The failure note goes bold and red only while some test is failing; otherwise it is
            // regular weight in the bound foreground color.
            if (state.TestCounts.CountOfAllFailingTests == 0)
            {
                TestResultsNote1.ForeColor = _foreColor;
                TestResultsNote1.Font = new Font(TestResultsNote1.Font, FontStyle.Regular);
            }
            else
            {
                TestResultsNote1.ForeColor = Color.FromArgb(LightweightColor.Colors.BlendedRed.ToArgb());
                TestResultsNote1.Font = new Font(TestResultsNote1.Font, FontStyle.Bold);
            }

            TestResultsNote2.Text = state.GetTestResultsPassingNote();
            // Right-aligns the passing note with the graph's right edge. With the designer sizes,
            // 114 + 218 - 111 = 221.
            TestResultsNote2.Left = TestResultsGraph.Left + TestResultsGraph.Width - TestResultsNote2.Width;

            // Indices follow the section order and colors fixed in the constructor.
            _processingThreadSections[0].Value = state.TaskCounts.BuildTasksInProgress;
            _processingThreadSections[1].Value = state.TaskCounts.AnalysisTasksInProgress;
            _processingThreadSections[2].Value = state.TaskCounts.TestThreadsInProgress;
            _processingThreadSections[3].Value = state.TotalThreadsRunningForOtherUsers;
            _processingThreadSections[4].Value = state.AvailableNonFastLaneThreads;
            _processingThreadSections[5].Value = state.AvailableFastLaneThreads;
            ProcessingThreadsGraph.RefreshData();

            _testResultsSections[0].Value = state.TestCounts.CountOfTestsCurrentlyFailing;
            _testResultsSections[1].Value = state.TestCounts.CountOfTestsRecentlyFailing;
            _testResultsSections[2].Value = state.TestCounts.CountOfTestsNotRun;
            _testResultsSections[3].Value = state.TestCounts.CountOfTestsRecentlyPassing;
            _testResultsSections[4].Value = state.TestCounts.CountOfTestsCurrentlyPassing;
            TestResultsGraph.RefreshData();
        }

        /// <summary>
        /// Shows the window without taking focus, then places it. After placing, the scaling factor
        /// is read again and compared with the value stored by the previous call, which is 0 on the
        /// first call. If they differ, the window is placed again with the new factor.
        /// </summary>
        public void ShowWindow()
        {
            var foregroundWindow = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();

            if (!Visible)
            {
                Win32.ShowWindowWithoutActivation(Handle);
            }

            var scalingFactor = UiScaling.GetScalingFactor(this);

            setWindowPosition(foregroundWindow, scalingFactor);

            scalingFactor = UiScaling.GetScalingFactor(this);
            if (scalingFactor != _previousScalingFactor)
            {
                setWindowPosition(foregroundWindow, scalingFactor);
            }

            // Asks for core-load updates. HideWindow stops them.
            EventRouter.Publish(new EngineCoreUtilisationMonitoringStartedEvent());
            _previousScalingFactor = scalingFactor;
        }

        /// <summary>
        /// Puts the window's bottom-right corner 5 px up and left of the point. Example: at (1000,
        /// 800) a 392x184 window gets Left 603 and Top 611.
        /// </summary>
        public void ShowAtLocation(int x, int y)
        {
            Top = y - (Bottom - Top) - 5;
            Left = x - (Right - Left) - 5;
            TopLevel = true;
            Win32.ShowWindowWithoutActivation(Handle);
            Win32.SetWindowPositionWithoutActivation(this);
            EventRouter.Publish(new EngineCoreUtilisationMonitoringStartedEvent());
        }

        /// <summary>
        /// Example: with the main window's right edge at 1920 and bottom at 1080, factor 1.0, size
        /// 392x184 and no popup, Left = 1920-392-15 = 1513 and Top = 1080-184-35 = 861. A visible
        /// 300 px popup adds 315, so Left is 1198.
        /// </summary>
        private void setWindowPosition(IntPtr foregroundWindow, double scalingFactor)
        {
            // Fits the form to Panel, which HideMouseHints may have made shorter.
            Width = Panel.Width;
            Height = Panel.Height;

            var coords = new Win32.RECT();
            Win32.GetWindowRect(foregroundWindow, ref coords);

            var popupWidth = PopupVisible ? PopupWidth + 15.0 * scalingFactor : 0;
            Left = (int)(coords.Right - Width - 15 * scalingFactor - popupWidth);
            Top = (int)(coords.Bottom - Height - 35 * scalingFactor);

            Win32.SetWindowPositionWithoutActivation(this);
        }

        /// <summary>
        /// Stops core-load updates before hiding.
        /// </summary>
        public void HideWindow()
        {
            EventRouter.Publish(new EngineCoreUtilisationMonitoringStoppedEvent());
            Hide();
        }

        /// <summary>
        /// Applies the current theme colors. Run it again when the theme changes, because nothing
        /// else here refreshes colors.
        /// </summary>
        public void BindToColors()
        {
            var colors = ServiceLocator.Get<ColorCoordinator>();

            BackColor = Color.FromArgb(colors.CurrentBackgroundColor.ToArgb());
            _foreColor = Color.FromArgb(colors.CurrentForegroundColor.ToArgb());

            // The graph border is the foreground tinted toward the background by 75.
            TestResultsGraph.BorderColor = ProcessingThreadsGraph.BorderColor = EngineCoreUtilisationGraph.BorderColor =
                Color.FromArgb(colors.CurrentForegroundColor.Tint(colors.CurrentBackgroundColor, 75).ToArgb());

            // Only labels that sit directly in these five containers are recolored.
            foreach (var label in Panel.Controls.OfType<Label>().Concat(Controls.OfType<Label>()).Concat(bottomPanel.Controls.OfType<Label>())
                                                        .Concat(leftPanel.Controls.OfType<Label>()).Concat(rightPanel.Controls.OfType<Label>()))
            {
                label.ForeColor = _foreColor;
            }

            // On a dark background the dark image of each mouse button is used.
            if (colors.CurrentBackgroundColor.IsDark)
            {
                imageMouseButtonRight.Image = mouseButtonImageList.Images[MouseButtonImageIndexRightDark];
                imageMouseButtonLeft.Image = mouseButtonImageList.Images[MouseButtonImageIndexLeftDark];
            }
            else
            {
                imageMouseButtonRight.Image = mouseButtonImageList.Images[MouseButtonImageIndexRight];
                imageMouseButtonLeft.Image = mouseButtonImageList.Images[MouseButtonImageIndexLeft];
            }
        }

        /// <summary>
        /// Takes the hint row's height (32 at design size) off bottomPanel, Panel and the form.
        /// Each call takes it off again.
        /// </summary>
        public void HideMouseHints()
        {
            var leftPanelHeight = leftPanel.Height;

            leftPanel.Visible = false;
            rightPanel.Visible = false;

            bottomPanel.Height -= leftPanelHeight;
            Panel.Height -= leftPanelHeight;
            Height -= leftPanelHeight;
        }

        /// <summary>
        /// Designer-built controls. components owns the image list and is disposed in Dispose.
        /// </summary>
        private IContainer components;
        private ImageList mouseButtonImageList;
        private Panel Panel;
        private Panel bottomPanel;
        private Label TestsInQueueLabel;
        private Label GridServersLabel;
        private Label label5;
        private Label label3;
        private Panel rightPanel;
        private PictureBox imageMouseButtonRight;
        private Label label8;
        private Label label6;
        private Panel leftPanel;
        private PictureBox imageMouseButtonLeft;
        private Label label7;
        private Label labelMouseLeft;
        private Label MessageLabel;
        private Label TestResultsNote2;
        private Label EngineCoreUtilisationSuffix;
        private Label ProcessingThreadsSuffix;
        private Label TestResultsNote1;
        private Label ProcessingThreadsNote;
        private HorizontalPieGraph TestResultsGraph;
        private HorizontalPieGraph ProcessingThreadsGraph;
        private HorizontalPieGraph EngineCoreUtilisationGraph;
        private Label label4;
        private Label label2;
        private Label label1;

        /// <summary>
        /// Disposes the components container when disposing, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out every control while layout is suspended, then resumes it. DPI
        /// autoscaling is based on 96 dpi.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(StatusIconWindow));
            mouseButtonImageList = new ImageList(components);
            Panel = new Panel();
            bottomPanel = new Panel();
            TestsInQueueLabel = new Label();
            GridServersLabel = new Label();
            label5 = new Label();
            label3 = new Label();
            rightPanel = new Panel();
            imageMouseButtonRight = new PictureBox();
            label8 = new Label();
            label6 = new Label();
            leftPanel = new Panel();
            imageMouseButtonLeft = new PictureBox();
            label7 = new Label();
            labelMouseLeft = new Label();
            MessageLabel = new Label();
            TestResultsNote2 = new Label();
            EngineCoreUtilisationSuffix = new Label();
            ProcessingThreadsSuffix = new Label();
            TestResultsNote1 = new Label();
            ProcessingThreadsNote = new Label();
            TestResultsGraph = new HorizontalPieGraph();
            ProcessingThreadsGraph = new HorizontalPieGraph();
            EngineCoreUtilisationGraph = new HorizontalPieGraph();
            label4 = new Label();
            label2 = new Label();
            label1 = new Label();
            Panel.SuspendLayout();
            bottomPanel.SuspendLayout();
            rightPanel.SuspendLayout();
            ((ISupportInitialize)imageMouseButtonRight).BeginInit();
            leftPanel.SuspendLayout();
            ((ISupportInitialize)imageMouseButtonLeft).BeginInit();
            SuspendLayout();

            mouseButtonImageList.ImageStream = (ImageListStreamer)resources.GetObject("mouseButtonImageList.ImageStream");
            mouseButtonImageList.TransparentColor = Color.Transparent;
            mouseButtonImageList.Images.SetKeyName(0, "leftMouseButton.png");
            mouseButtonImageList.Images.SetKeyName(1, "leftMouseButton_dark.png");
            mouseButtonImageList.Images.SetKeyName(2, "rightMouseButton.png");
            mouseButtonImageList.Images.SetKeyName(3, "rightMouseButton_dark.png");

            Panel.BorderStyle = BorderStyle.FixedSingle;
            Panel.Controls.Add(bottomPanel);
            Panel.Controls.Add(MessageLabel);
            Panel.Controls.Add(TestResultsNote2);
            Panel.Controls.Add(EngineCoreUtilisationSuffix);
            Panel.Controls.Add(ProcessingThreadsSuffix);
            Panel.Controls.Add(TestResultsNote1);
            Panel.Controls.Add(ProcessingThreadsNote);
            Panel.Controls.Add(TestResultsGraph);
            Panel.Controls.Add(ProcessingThreadsGraph);
            Panel.Controls.Add(EngineCoreUtilisationGraph);
            Panel.Controls.Add(label4);
            Panel.Controls.Add(label2);
            Panel.Controls.Add(label1);
            Panel.Location = new Point(0, 0);
            Panel.Name = "Panel";
            Panel.Size = new Size(391, 184);
            Panel.TabIndex = 8;

            bottomPanel.BorderStyle = BorderStyle.FixedSingle;
            bottomPanel.Controls.Add(TestsInQueueLabel);
            bottomPanel.Controls.Add(GridServersLabel);
            bottomPanel.Controls.Add(label5);
            bottomPanel.Controls.Add(label3);
            bottomPanel.Controls.Add(rightPanel);
            bottomPanel.Controls.Add(leftPanel);
            bottomPanel.Location = new Point(-1, 125);
            bottomPanel.Name = "bottomPanel";
            bottomPanel.Size = new Size(392, 58);
            bottomPanel.TabIndex = 38;

            TestsInQueueLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            TestsInQueueLabel.AutoSize = true;
            TestsInQueueLabel.Font = new Font("Calibri", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            TestsInQueueLabel.ForeColor = Color.Black;
            TestsInQueueLabel.Location = new Point(338, 6);
            TestsInQueueLabel.Name = "TestsInQueueLabel";
            TestsInQueueLabel.Size = new Size(13, 14);
            TestsInQueueLabel.TabIndex = 34;
            TestsInQueueLabel.Text = "0";

            GridServersLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            GridServersLabel.AutoSize = true;
            GridServersLabel.Font = new Font("Calibri", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            GridServersLabel.ForeColor = Color.Black;
            GridServersLabel.Location = new Point(111, 6);
            GridServersLabel.Name = "GridServersLabel";
            GridServersLabel.Size = new Size(30, 14);
            GridServersLabel.TabIndex = 33;
            GridServersLabel.Text = "0 / 0";

            label5.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            label5.AutoSize = true;
            label5.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label5.ForeColor = Color.Black;
            label5.Location = new Point(257, 7);
            label5.Name = "label5";
            label5.Size = new Size(75, 13);
            label5.TabIndex = 32;
            label5.Text = "Tests In Queue";

            label3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            label3.AutoSize = true;
            label3.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label3.ForeColor = Color.Black;
            label3.Location = new Point(10, 7);
            label3.Name = "label3";
            label3.Size = new Size(94, 13);
            label3.TabIndex = 31;
            label3.Text = "Active Grid Servers";

            rightPanel.BorderStyle = BorderStyle.FixedSingle;
            rightPanel.Controls.Add(imageMouseButtonRight);
            rightPanel.Controls.Add(label8);
            rightPanel.Controls.Add(label6);
            rightPanel.Location = new Point(191, 25);
            rightPanel.Name = "rightPanel";
            rightPanel.Size = new Size(200, 32);
            rightPanel.TabIndex = 1;

            imageMouseButtonRight.BackgroundImageLayout = ImageLayout.None;
            imageMouseButtonRight.Image = (Image)resources.GetObject("imageMouseButtonRight.Image");
            imageMouseButtonRight.Location = new Point(173, 2);
            imageMouseButtonRight.Name = "imageMouseButtonRight";
            imageMouseButtonRight.Size = new Size(25, 25);
            imageMouseButtonRight.SizeMode = PictureBoxSizeMode.StretchImage;
            imageMouseButtonRight.TabIndex = 38;
            imageMouseButtonRight.TabStop = false;

            label8.AutoSize = true;
            label8.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label8.ForeColor = Color.Black;
            label8.Location = new Point(138, 9);
            label8.Name = "label8";
            label8.Size = new Size(36, 13);
            label8.TabIndex = 40;
            label8.Text = "Alt + U";
            label8.TextAlign = ContentAlignment.TopRight;

            label6.AutoSize = true;
            label6.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label6.ForeColor = Color.Black;
            label6.Location = new Point(2, 9);
            label6.Name = "label6";
            label6.Size = new Size(103, 13);
            label6.TabIndex = 39;
            label6.Text = "Open NCrunch menu";

            leftPanel.BorderStyle = BorderStyle.FixedSingle;
            leftPanel.Controls.Add(imageMouseButtonLeft);
            leftPanel.Controls.Add(label7);
            leftPanel.Controls.Add(labelMouseLeft);
            leftPanel.Location = new Point(-1, 25);
            leftPanel.Name = "leftPanel";
            leftPanel.Size = new Size(197, 32);
            leftPanel.TabIndex = 0;

            imageMouseButtonLeft.BackgroundImageLayout = ImageLayout.None;
            imageMouseButtonLeft.Image = (Image)resources.GetObject("imageMouseButtonLeft.Image");
            imageMouseButtonLeft.Location = new Point(0, 3);
            imageMouseButtonLeft.Name = "imageMouseButtonLeft";
            imageMouseButtonLeft.Size = new Size(25, 25);
            imageMouseButtonLeft.SizeMode = PictureBoxSizeMode.StretchImage;
            imageMouseButtonLeft.TabIndex = 35;
            imageMouseButtonLeft.TabStop = false;

            label7.AutoSize = true;
            label7.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label7.ForeColor = Color.Black;
            label7.Location = new Point(91, 9);
            label7.Name = "label7";
            label7.Size = new Size(100, 13);
            label7.TabIndex = 37;
            label7.Text = "Open NCrunch Tests";
            label7.TextAlign = ContentAlignment.TopRight;

            labelMouseLeft.AutoSize = true;
            labelMouseLeft.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelMouseLeft.ForeColor = Color.Black;
            labelMouseLeft.Location = new Point(23, 9);
            labelMouseLeft.Name = "labelMouseLeft";
            labelMouseLeft.Size = new Size(65, 13);
            labelMouseLeft.TabIndex = 36;
            labelMouseLeft.Text = "Ctrl Shift + M";

            MessageLabel.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            MessageLabel.ForeColor = Color.Black;
            MessageLabel.Location = new Point(68, 10);
            MessageLabel.Name = "MessageLabel";
            MessageLabel.Size = new Size(314, 13);
            MessageLabel.TabIndex = 26;
            MessageLabel.Text = "NCrunch is initialising";
            MessageLabel.TextAlign = ContentAlignment.TopCenter;

            TestResultsNote2.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            TestResultsNote2.ForeColor = Color.Black;
            TestResultsNote2.Location = new Point(221, 42);
            TestResultsNote2.Name = "TestResultsNote2";
            TestResultsNote2.Size = new Size(111, 13);
            TestResultsNote2.TabIndex = 24;
            TestResultsNote2.Text = "No Passes";
            TestResultsNote2.TextAlign = ContentAlignment.TopRight;

            EngineCoreUtilisationSuffix.AutoSize = true;
            EngineCoreUtilisationSuffix.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            EngineCoreUtilisationSuffix.ForeColor = Color.Black;
            EngineCoreUtilisationSuffix.Location = new Point(338, 96);
            EngineCoreUtilisationSuffix.Name = "EngineCoreUtilisationSuffix";
            EngineCoreUtilisationSuffix.Size = new Size(21, 13);
            EngineCoreUtilisationSuffix.TabIndex = 23;
            EngineCoreUtilisationSuffix.Text = "0%";

            ProcessingThreadsSuffix.AutoSize = true;
            ProcessingThreadsSuffix.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            ProcessingThreadsSuffix.ForeColor = Color.Black;
            ProcessingThreadsSuffix.Location = new Point(338, 62);
            ProcessingThreadsSuffix.Name = "ProcessingThreadsSuffix";
            ProcessingThreadsSuffix.Size = new Size(23, 13);
            ProcessingThreadsSuffix.TabIndex = 22;
            ProcessingThreadsSuffix.Text = "0/0";

            TestResultsNote1.AutoSize = true;
            TestResultsNote1.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            TestResultsNote1.ForeColor = Color.Black;
            TestResultsNote1.Location = new Point(111, 42);
            TestResultsNote1.Name = "TestResultsNote1";
            TestResultsNote1.Size = new Size(60, 13);
            TestResultsNote1.TabIndex = 21;
            TestResultsNote1.Text = "No Failures";

            ProcessingThreadsNote.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            ProcessingThreadsNote.ForeColor = Color.Black;
            ProcessingThreadsNote.Location = new Point(62, 77);
            ProcessingThreadsNote.Name = "ProcessingThreadsNote";
            ProcessingThreadsNote.Size = new Size(320, 15);
            ProcessingThreadsNote.TabIndex = 20;
            ProcessingThreadsNote.Text = "no tasks in progress";
            ProcessingThreadsNote.TextAlign = ContentAlignment.TopCenter;

            TestResultsGraph.BorderColor = Color.Black;
            TestResultsGraph.DrawBorder = true;
            TestResultsGraph.Location = new Point(114, 26);
            TestResultsGraph.Name = "TestResultsGraph";
            TestResultsGraph.Size = new Size(218, 13);
            TestResultsGraph.TabIndex = 19;

            ProcessingThreadsGraph.BorderColor = Color.Black;
            ProcessingThreadsGraph.DrawBorder = true;
            ProcessingThreadsGraph.Location = new Point(114, 62);
            ProcessingThreadsGraph.Name = "ProcessingThreadsGraph";
            ProcessingThreadsGraph.Size = new Size(218, 13);
            ProcessingThreadsGraph.TabIndex = 18;

            EngineCoreUtilisationGraph.BorderColor = Color.Black;
            EngineCoreUtilisationGraph.DrawBorder = true;
            EngineCoreUtilisationGraph.Location = new Point(114, 97);
            EngineCoreUtilisationGraph.Name = "EngineCoreUtilisationGraph";
            EngineCoreUtilisationGraph.Size = new Size(218, 13);
            EngineCoreUtilisationGraph.TabIndex = 17;

            label4.AutoSize = true;
            label4.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label4.ForeColor = Color.Black;
            label4.Location = new Point(10, 25);
            label4.Name = "label4";
            label4.Size = new Size(63, 13);
            label4.TabIndex = 12;
            label4.Text = "Test Results";

            label2.AutoSize = true;
            label2.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label2.ForeColor = Color.Black;
            label2.Location = new Point(10, 61);
            label2.Name = "label2";
            label2.Size = new Size(98, 13);
            label2.TabIndex = 10;
            label2.Text = "Processing Threads";

            label1.AutoSize = true;
            label1.Font = new Font("Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label1.ForeColor = Color.Black;
            label1.Location = new Point(10, 96);
            label1.Name = "label1";
            label1.Size = new Size(87, 13);
            label1.TabIndex = 9;
            label1.Text = "Engine Core Load";

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(224, 224, 224);
            ClientSize = new Size(392, 184);
            Controls.Add(Panel);
            FormBorderStyle = FormBorderStyle.None;
            Name = "StatusIconWindow";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "StatusIconWindow";
            Panel.ResumeLayout(false);
            Panel.PerformLayout();
            bottomPanel.ResumeLayout(false);
            bottomPanel.PerformLayout();
            rightPanel.ResumeLayout(false);
            rightPanel.PerformLayout();
            ((ISupportInitialize)imageMouseButtonRight).EndInit();
            leftPanel.ResumeLayout(false);
            leftPanel.PerformLayout();
            ((ISupportInitialize)imageMouseButtonLeft).EndInit();
            ResumeLayout(false);
        }
    }
}

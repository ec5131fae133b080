/*
 * Shows a borderless, non-activating status panel with labels and three horizontal bar graphs:
 * test results, processing tasks and threads, and core utilisation. The constructor builds the
 * section arrays and hands them to the graphs. Later updates change those sections' values and
 * then call RefreshData. Engine state is pushed in through ApplyEngineState, while core
 * utilisation and corner-popup changes arrive as EventRouter events on the UI thread. ShowWindow
 * and the popup handlers place the window near the bottom-right of the host's main window, shifted
 * left while the corner popup is open. ShowWindow and HideWindow publish utilisation-monitoring
 * start and stop events.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.UI;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.CornerPopupWindow;
using NCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.UI.StatusIcon
{
    public class StatusIconWindow : Form
    {
        /// <summary>
        /// Six sections whose order is fixed by the indexes used in ApplyEngineState: build,
        /// analysis and test tasks in progress, tasks for other users, free non-fast-lane threads,
        /// then free fast-lane threads.
        /// </summary>
        private readonly PieSection[] enginePieSections;
        /// <summary>
        /// Five sections indexed by ApplyEngineState: currently failing, recently failing, not run,
        /// recently passing, currently passing.
        /// </summary>
        private readonly PieSection[] testPieSections;

        /// <summary>
        /// Set by BindToColors and reused by ApplyEngineState to restore the failure label's colour
        /// once no tests are failing; it is the empty Color until BindToColors runs.
        /// </summary>
        private Color foreColor;
        private IUIScaling uiScaling;
        /// <summary>
        /// Scaling factor recorded at the end of the previous ShowWindow and compared against the
        /// next reading to decide whether a second layout is needed.
        /// </summary>
        private double mostRecentScaling;
        /// <summary>
        /// Written by the popup-shown event and read by LayoutToVSWindow only while IsVisible is
        /// true.
        /// </summary>
        private int mostRecentPopupWindowWidth;
        private bool visibleAtTimeOfMostRecentLayout;
        /// <summary>
        /// Two sections, the utilisation percentage and the remainder, so their values add up to
        /// 100.
        /// </summary>
        private readonly PieSection[] taskQueuePieSections;

        private IContainer components;
        private ImageList lstGridServerIcons;
        private Panel pnlMain;
        private Panel pnlEngineStatus;
        private Label StatusMaximum;
        private Label LblDedActiveCount;
        private Label lbTestsInQueue;
        private Label lbGridServers;
        private Panel pnlTasks;
        private PictureBox imgActiveBranchTick;
        private Label lbBranchStatus;
        private Label lbBranchCaption;
        private Panel pnlContent;
        private PictureBox imgSeparator;
        private Label lbSeparatorStatus;
        private Label lbSeparatorCaption;
        private Label LblMessage;
        private Label lbTestResultsPassing;
        private Label lbThreadCount;
        private Label StatusPassing;
        private Label LblFailing;
        private Label lbProcessingThreads;
        private HorizontalPieGraph testStatusPie;
        private HorizontalPieGraph heStatusPie;
        private HorizontalPieGraph taskQueuePie;
        private Label lbTestResults;
        private Label lbProcessing;
        private Label lbCoreUtilisation;

        #region Constructor

        public StatusIconWindow()
        {
            InitializeComponent();

            // Every section starts with value 1, and ApplyEngineState overwrites each one by
            // index.
            enginePieSections = new[]
            {
                new PieSection(1, new LightweightColor(255, 0, 97, 255)), 
                new PieSection(1, new LightweightColor(255, 7, 65, 255)), 
                new PieSection(1, new LightweightColor(255, 0, 8, 255)), 
                new PieSection(1, LightweightColor.Colors.Black), 
                new PieSection(1, LightweightColor.Colors.White), 
                new PieSection(1, new LightweightColor(255, 205, 205, 205)) 
            };
            // The graph is given this array, and later updates set Value on these same elements
            // before calling RefreshData.
            heStatusPie.SetSections(enginePieSections);

            testPieSections = new[]
            {
                new PieSection(1, LightweightColor.Colors.Red), 
                new PieSection(1, LightweightColor.Colors.FadedRed),
                new PieSection(1, LightweightColor.Colors.White),
                new PieSection(1, LightweightColor.Colors.FadedGreen), 
                new PieSection(1, LightweightColor.Colors.Green) 
            };
            testStatusPie.SetSections(testPieSections);

            taskQueuePieSections = new[]
            {
                new PieSection(1, LightweightColor.Colors.Gray),
                new PieSection(1, LightweightColor.Colors.White)
            };
            taskQueuePie.SetSections(taskQueuePieSections);

            // All three handlers change controls directly, so they are subscribed for delivery on
            // the UI thread.
            EventRouter.SubscribeTo<EngineCoreUtilisationUpdatedEvent>(HandleCoreUtilisationUpdated, EventSubscriptionThread.UiThread);
            EventRouter.SubscribeTo<CornerPopupShownEvent>(HandleCornerPopupShown, EventSubscriptionThread.UiThread);
            EventRouter.SubscribeTo<CornerPopupHiddenEvent>(HandleCornerPopupHidden, EventSubscriptionThread.UiThread);
        }

        private int PopupWindowWidth
        {
            get { return mostRecentPopupWindowWidth; }
            set { mostRecentPopupWindowWidth = value; }
        }

        private bool IsVisible
        {
            get { return visibleAtTimeOfMostRecentLayout; }
            set { visibleAtTimeOfMostRecentLayout = value; }
        }

        /// <summary>
        /// Clears the popup flag before relaying out, so a visible window moves back to its normal
        /// right-hand offset; a hidden window is left alone.
        /// </summary>
        private void HandleCornerPopupHidden(CornerPopupHiddenEvent ev)
        {
            IsVisible = false;

            if (Visible)
            {
                var mainWindowHandle = ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle();
                LayoutToVSWindow(mainWindowHandle, UiScaling.GetScalingFactor(this));
            }
        }

        /// <summary>
        /// The width is stored before layout because LayoutToVSWindow reads it to push this window
        /// left of the popup.
        /// </summary>
        private void HandleCornerPopupShown(CornerPopupShownEvent ev)
        {
            IsVisible = true;

            PopupWindowWidth = ev.WindowWidth;

            if (Visible)
            {
                var mainWindowHandle = ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle();
                LayoutToVSWindow(mainWindowHandle, UiScaling.GetScalingFactor(this));
            }
        }

        /// <summary>
        /// Resolved from the service locator on first use and cached afterwards.
        /// </summary>
        public IUIScaling UiScaling
        {
            get
            {
                if (uiScaling == null)
                    uiScaling = ServiceLocator.Get<IUIScaling>();
                return uiScaling;
            }
        }

        #endregion

        #region Sizing and Positioning

        /// <summary>
        /// For example, 75 gives the text "75%", a first section of 75 coloured orange and a
        /// remainder of 25. The colour is red from 90, orange from 60, and dark gray below that.
        /// </summary>
        private void HandleCoreUtilisationUpdated(EngineCoreUtilisationUpdatedEvent ev)
        {
            lbThreadCount.Text = ev.UtilisationPercentage + "%";

            taskQueuePieSections[0].Value = ev.UtilisationPercentage;

            if (ev.UtilisationPercentage >= 90)
                taskQueuePieSections[0].Color = LightweightColor.Colors.Red;
            else if (ev.UtilisationPercentage >= 60)
                taskQueuePieSections[0].Color = LightweightColor.Colors.Orange;
            else
                taskQueuePieSections[0].Color = LightweightColor.Colors.DarkGray;

            taskQueuePieSections[1].Value =  100 - ev.UtilisationPercentage;
            taskQueuePie.RefreshData();
        }

        public void ApplyEngineState(EngineStateSummary state)
        {
            LblMessage.Text = state.Message;
            LblDedActiveCount.Text = state.ActiveGridServers + " / " + state.TotalGridServers;
            StatusMaximum.Text = state.TaskCounts.TestsInQueue.ToString();
            // Counts local in-progress tasks plus tasks run for other users against the thread
            // limit, so 3 local, 1 other and a limit of 8 shows "4 / 8".
            StatusPassing.Text = (state.TaskCounts.TotalTasksInProgress + state.TotalTasksRunningForOtherUsers) + " / " + state.MaxProcessingThreads;

            lbProcessingThreads.Text = state.GetProcessingThreadsNote();
            LblFailing.Text = state.GetTestResultsFailureNote();
            // Any failing test turns the failure note red and bold; zero restores the bound
            // foreground colour and regular weight.
            LblFailing.ForeColor = state.TestCounts.CountOfAllFailingTests == 0 ? foreColor : Color.FromArgb(LightweightColor.Colors.BlendedRed.ToArgb());
            LblFailing.Font = new Font(LblFailing.Font, state.TestCounts.CountOfAllFailingTests == 0 ? FontStyle.Regular : FontStyle.Bold);
            lbTestResultsPassing.Text = state.GetTestResultsPassingNote();
            // Right-aligns the passing note to the test graph's right edge: left 114 plus width
            // 218 gives 332, and minus the label width of 111 gives 221.
            lbTestResultsPassing.Left = testStatusPie.Left + testStatusPie.Width - lbTestResultsPassing.Width;

            enginePieSections[0].Value = state.TaskCounts.BuildTasksInProgress;
            enginePieSections[1].Value = state.TaskCounts.AnalysisTasksInProgress;
            enginePieSections[2].Value = state.TaskCounts.TestTasksInProgress;
            enginePieSections[3].Value = state.TotalTasksRunningForOtherUsers;
            enginePieSections[4].Value = state.AvailableNonFastLaneThreads;
            enginePieSections[5].Value = state.AvailableFastLaneThreads;

            heStatusPie.RefreshData();

            testPieSections[0].Value = state.TestCounts.CountOfTestsCurrentlyFailing;
            testPieSections[1].Value = state.TestCounts.CountOfTestsRecentlyFailing;
            testPieSections[2].Value = state.TestCounts.CountOfTestsNotRun;
            testPieSections[3].Value = state.TestCounts.CountOfTestsRecentlyPassing;
            testPieSections[4].Value = state.TestCounts.CountOfTestsCurrentlyPassing;

            testStatusPie.RefreshData();
        }

        /// <summary>
        /// Shows the window without taking focus if it is hidden, then lays it out against the
        /// host's main window.
        /// </summary>
        public void ShowWindow()
        {
            IntPtr mainVSWindowHandle = ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle();

            if (!Visible)
            {
                Win32.ShowWindowWithoutActivation(Handle);
            }

            var newScalingFactor = UiScaling.GetScalingFactor(this);
            LayoutToVSWindow(mainVSWindowHandle, newScalingFactor);

            // Scaling is read again after the first layout and compared with the value stored by
            // the previous call. Because that field starts at 0, the first call always lays out
            // twice; later calls do so only when the factor has changed.
            newScalingFactor = UiScaling.GetScalingFactor(this);
            if (newScalingFactor != mostRecentScaling)
                LayoutToVSWindow(mainVSWindowHandle, newScalingFactor);

            // Published on every show; HideWindow publishes the matching stopped event.
            EventRouter.Publish(new EngineCoreUtilisationMonitoringStartedEvent());
            mostRecentScaling = newScalingFactor;
        }

        /// <summary>
        /// Sizes the window to pnlMain, then offsets it from the host window's bottom-right corner
        /// by 15 and 35 scaled pixels. For example, with right 1920, bottom 1080, scale 1 and size
        /// 392×184, Left is 1513 and Top is 861. An open popup 300 wide moves Left a further 315,
        /// to 1198.
        /// </summary>
        private void LayoutToVSWindow(IntPtr mainVSWindowHandle, double uiScalingFactor)
        {
            Width = pnlMain.Width;
            Height = pnlMain.Height;

            Win32.RECT vsRect = new Win32.RECT();
            Win32.GetWindowRect(mainVSWindowHandle, ref vsRect);

            double popupOffset = IsVisible ? PopupWindowWidth + 15 * uiScalingFactor : 0;
            Left = (int)(vsRect.Right - Width - 15 * uiScalingFactor - popupOffset);
            Top = (int)(vsRect.Bottom - Height - 35 * uiScalingFactor);

            Win32.SetWindowPositionWithoutActivation(this);
        }

        #endregion

        public void HideWindow()
        {
            EventRouter.Publish(new EngineCoreUtilisationMonitoringStoppedEvent());
            Hide();
        }

        #region Color Management

        /// <summary>
        /// Applies the current theme: the background, a foreground reused for labels and the
        /// failure note, and a border tinted 75 toward the background for all three graphs.
        /// </summary>
        public void BindToColors()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            BackColor = Color.FromArgb(colorCoordinator.CurrentBackgroundColor.ToArgb());
            foreColor = Color.FromArgb(colorCoordinator.CurrentForegroundColor.ToArgb());

            var borderColor = Color.FromArgb(colorCoordinator.CurrentForegroundColor.Tint(colorCoordinator.CurrentBackgroundColor, 75).ToArgb());
            testStatusPie.BorderColor = heStatusPie.BorderColor = taskQueuePie.BorderColor = borderColor;


            // Controls.OfType only sees direct children, so the labels of each nested panel and of
            // the form are gathered separately.
            foreach (var control in pnlMain.Controls.OfType<Label>().Concat(Controls.OfType<Label>()).Concat(pnlEngineStatus.Controls.OfType<Label>()).Concat(pnlContent.Controls.OfType<Label>()).Concat(pnlTasks.Controls.OfType<Label>()))
                control.ForeColor = foreColor;

            // A dark background picks images 3 and 1 from the image list, and a light one picks 2
            // and 0.
            if (colorCoordinator.CurrentBackgroundColor.IsDark)
            {
                imgActiveBranchTick.Image = lstGridServerIcons.Images[3];
                imgSeparator.Image = lstGridServerIcons.Images[1];
            }
            else
            {
                imgActiveBranchTick.Image = lstGridServerIcons.Images[2];
                imgSeparator.Image = lstGridServerIcons.Images[0];
            }
        }

        #endregion

        /// <summary>
        /// Disposing components also releases the image list created with it in
        /// InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the control tree with layout suspended until the end: pnlMain fills the form, and
        /// pnlEngineStatus sits along its bottom holding pnlContent and pnlTasks side by side. DPI
        /// auto-scaling is based on 96.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(StatusIconWindow));
            lstGridServerIcons = new ImageList(components);
            pnlMain = new Panel();
            pnlEngineStatus = new Panel();
            StatusMaximum = new Label();
            LblDedActiveCount = new Label();
            lbTestsInQueue = new Label();
            lbGridServers = new Label();
            pnlTasks = new Panel();
            imgActiveBranchTick = new PictureBox();
            lbBranchStatus = new Label();
            lbBranchCaption = new Label();
            pnlContent = new Panel();
            imgSeparator = new PictureBox();
            lbSeparatorStatus = new Label();
            lbSeparatorCaption = new Label();
            LblMessage = new Label();
            lbTestResultsPassing = new Label();
            lbThreadCount = new Label();
            StatusPassing = new Label();
            LblFailing = new Label();
            lbProcessingThreads = new Label();
            lbTestResults = new Label();
            lbProcessing = new Label();
            lbCoreUtilisation = new Label();
            testStatusPie = new HorizontalPieGraph();
            heStatusPie = new HorizontalPieGraph();
            taskQueuePie = new HorizontalPieGraph();
            pnlMain.SuspendLayout();
            pnlEngineStatus.SuspendLayout();
            pnlTasks.SuspendLayout();
            ((ISupportInitialize)imgActiveBranchTick).BeginInit();
            pnlContent.SuspendLayout();
            ((ISupportInitialize)imgSeparator).BeginInit();
            SuspendLayout();
            // 
            // lstGridServerIcons
            // 
            lstGridServerIcons.ImageStream = (ImageListStreamer)resources.GetObject("lstGridServerIcons.ImageStream");
            lstGridServerIcons.TransparentColor = Color.Transparent;
            // 
            // pnlMain
            // 
            pnlMain.BorderStyle = BorderStyle.FixedSingle;
            pnlMain.Controls.Add(pnlEngineStatus);
            pnlMain.Controls.Add(LblMessage);
            pnlMain.Controls.Add(lbTestResultsPassing);
            pnlMain.Controls.Add(lbThreadCount);
            pnlMain.Controls.Add(StatusPassing);
            pnlMain.Controls.Add(LblFailing);
            pnlMain.Controls.Add(lbProcessingThreads);
            pnlMain.Controls.Add(testStatusPie);
            pnlMain.Controls.Add(heStatusPie);
            pnlMain.Controls.Add(taskQueuePie);
            pnlMain.Controls.Add(lbTestResults);
            pnlMain.Controls.Add(lbProcessing);
            pnlMain.Controls.Add(lbCoreUtilisation);
            pnlMain.Location = new Point(0, 0);
            pnlMain.Name = "pnlMain";
            pnlMain.Size = new Size(391, 184);
            pnlMain.TabIndex = 8;
            // 
            // pnlEngineStatus
            // 
            pnlEngineStatus.BorderStyle = BorderStyle.FixedSingle;
            pnlEngineStatus.Controls.Add(StatusMaximum);
            pnlEngineStatus.Controls.Add(LblDedActiveCount);
            pnlEngineStatus.Controls.Add(lbTestsInQueue);
            pnlEngineStatus.Controls.Add(lbGridServers);
            pnlEngineStatus.Controls.Add(pnlTasks);
            pnlEngineStatus.Controls.Add(pnlContent);
            pnlEngineStatus.Location = new Point(-1, 125);
            pnlEngineStatus.Name = "pnlEngineStatus";
            pnlEngineStatus.Size = new Size(392, 58);
            pnlEngineStatus.TabIndex = 38;
            // 
            // StatusMaximum
            // 
            StatusMaximum.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            StatusMaximum.AutoSize = true;
            StatusMaximum.Font = new Font(DefaultFont.FontFamily, 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            StatusMaximum.ForeColor = Color.Black;
            StatusMaximum.Location = new Point(338, 6);
            StatusMaximum.Name = "StatusMaximum";
            StatusMaximum.Size = new Size(13, 14);
            StatusMaximum.TabIndex = 34;
            // 
            // LblDedActiveCount
            // 
            LblDedActiveCount.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            LblDedActiveCount.AutoSize = true;
            LblDedActiveCount.Font = new Font(DefaultFont.FontFamily, 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            LblDedActiveCount.ForeColor = Color.Black;
            LblDedActiveCount.Location = new Point(111, 6);
            LblDedActiveCount.Name = "LblDedActiveCount";
            LblDedActiveCount.Size = new Size(30, 14);
            LblDedActiveCount.TabIndex = 33;
            // 
            // lbTestsInQueue
            // 
            lbTestsInQueue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbTestsInQueue.AutoSize = true;
            lbTestsInQueue.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbTestsInQueue.ForeColor = Color.Black;
            lbTestsInQueue.Location = new Point(257, 7);
            lbTestsInQueue.Name = "lbTestsInQueue";
            lbTestsInQueue.Size = new Size(75, 13);
            lbTestsInQueue.TabIndex = 32;
            // 
            // lbGridServers
            // 
            lbGridServers.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbGridServers.AutoSize = true;
            lbGridServers.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbGridServers.ForeColor = Color.Black;
            lbGridServers.Location = new Point(10, 7);
            lbGridServers.Name = "lbGridServers";
            lbGridServers.Size = new Size(94, 13);
            lbGridServers.TabIndex = 31;
            // 
            // pnlTasks
            // 
            pnlTasks.BorderStyle = BorderStyle.FixedSingle;
            pnlTasks.Controls.Add(imgActiveBranchTick);
            pnlTasks.Controls.Add(lbBranchStatus);
            pnlTasks.Controls.Add(lbBranchCaption);
            pnlTasks.Location = new Point(191, 25);
            pnlTasks.Name = "pnlTasks";
            pnlTasks.Size = new Size(200, 32);
            pnlTasks.TabIndex = 1;
            // 
            // imgActiveBranchTick
            // 
            imgActiveBranchTick.BackgroundImageLayout = ImageLayout.None;
            imgActiveBranchTick.Image = (Image)resources.GetObject("imgActiveBranchTick.Image");
            imgActiveBranchTick.Location = new Point(173, 2);
            imgActiveBranchTick.Name = "imgActiveBranchTick";
            imgActiveBranchTick.Size = new Size(25, 25);
            imgActiveBranchTick.SizeMode = PictureBoxSizeMode.StretchImage;
            imgActiveBranchTick.TabIndex = 38;
            imgActiveBranchTick.TabStop = false;
            // 
            // lbBranchStatus
            // 
            lbBranchStatus.AutoSize = true;
            lbBranchStatus.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbBranchStatus.ForeColor = Color.Black;
            lbBranchStatus.Location = new Point(138, 9);
            lbBranchStatus.Name = "lbBranchStatus";
            lbBranchStatus.Size = new Size(36, 13);
            lbBranchStatus.TabIndex = 40;
            lbBranchStatus.TextAlign = ContentAlignment.TopRight;
            // 
            // lbBranchCaption
            // 
            lbBranchCaption.AutoSize = true;
            lbBranchCaption.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbBranchCaption.ForeColor = Color.Black;
            lbBranchCaption.Location = new Point(2, 9);
            lbBranchCaption.Name = "lbBranchCaption";
            lbBranchCaption.Size = new Size(103, 13);
            lbBranchCaption.TabIndex = 39;
            // 
            // pnlContent
            // 
            pnlContent.BorderStyle = BorderStyle.FixedSingle;
            pnlContent.Controls.Add(imgSeparator);
            pnlContent.Controls.Add(lbSeparatorStatus);
            pnlContent.Controls.Add(lbSeparatorCaption);
            pnlContent.Location = new Point(-1, 25);
            pnlContent.Name = "pnlContent";
            pnlContent.Size = new Size(197, 32);
            pnlContent.TabIndex = 0;
            // 
            // imgSeparator
            // 
            imgSeparator.BackgroundImageLayout = ImageLayout.None;
            imgSeparator.Image = (Image)resources.GetObject("imgSeparator.Image");
            imgSeparator.Location = new Point(0, 3);
            imgSeparator.Name = "imgSeparator";
            imgSeparator.Size = new Size(25, 25);
            imgSeparator.SizeMode = PictureBoxSizeMode.StretchImage;
            imgSeparator.TabIndex = 35;
            imgSeparator.TabStop = false;
            // 
            // lbSeparatorStatus
            // 
            lbSeparatorStatus.AutoSize = true;
            lbSeparatorStatus.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbSeparatorStatus.ForeColor = Color.Black;
            lbSeparatorStatus.Location = new Point(91, 9);
            lbSeparatorStatus.Name = "lbSeparatorStatus";
            lbSeparatorStatus.Size = new Size(100, 13);
            lbSeparatorStatus.TabIndex = 37;
            lbSeparatorStatus.TextAlign = ContentAlignment.TopRight;
            // 
            // lbSeparatorCaption
            // 
            lbSeparatorCaption.AutoSize = true;
            lbSeparatorCaption.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbSeparatorCaption.ForeColor = Color.Black;
            lbSeparatorCaption.Location = new Point(23, 9);
            lbSeparatorCaption.Name = "lbSeparatorCaption";
            lbSeparatorCaption.Size = new Size(65, 13);
            lbSeparatorCaption.TabIndex = 36;
            // 
            // LblMessage
            // 
            LblMessage.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            LblMessage.ForeColor = Color.Black;
            LblMessage.Location = new Point(68, 10);
            LblMessage.Name = "LblMessage";
            LblMessage.Size = new Size(314, 13);
            LblMessage.TabIndex = 26;
            LblMessage.TextAlign = ContentAlignment.TopCenter;
            // 
            // lbTestResultsPassing
            // 
            lbTestResultsPassing.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbTestResultsPassing.ForeColor = Color.Black;
            lbTestResultsPassing.Location = new Point(221, 42);
            lbTestResultsPassing.Name = "lbTestResultsPassing";
            lbTestResultsPassing.Size = new Size(111, 13);
            lbTestResultsPassing.TabIndex = 24;
            lbTestResultsPassing.TextAlign = ContentAlignment.TopRight;
            // 
            // lbThreadCount
            // 
            lbThreadCount.AutoSize = true;
            lbThreadCount.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbThreadCount.ForeColor = Color.Black;
            lbThreadCount.Location = new Point(338, 96);
            lbThreadCount.Name = "lbThreadCount";
            lbThreadCount.Size = new Size(21, 13);
            lbThreadCount.TabIndex = 23;
            // 
            // StatusPassing
            // 
            StatusPassing.AutoSize = true;
            StatusPassing.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            StatusPassing.ForeColor = Color.Black;
            StatusPassing.Location = new Point(338, 62);
            StatusPassing.Name = "StatusPassing";
            StatusPassing.Size = new Size(23, 13);
            StatusPassing.TabIndex = 22;
            // 
            // LblFailing
            // 
            LblFailing.AutoSize = true;
            LblFailing.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            LblFailing.ForeColor = Color.Black;
            LblFailing.Location = new Point(111, 42);
            LblFailing.Name = "LblFailing";
            LblFailing.Size = new Size(60, 13);
            LblFailing.TabIndex = 21;
            // 
            // lbProcessingThreads
            // 
            lbProcessingThreads.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbProcessingThreads.ForeColor = Color.Black;
            lbProcessingThreads.Location = new Point(62, 77);
            lbProcessingThreads.Name = "lbProcessingThreads";
            lbProcessingThreads.Size = new Size(320, 15);
            lbProcessingThreads.TabIndex = 20;
            lbProcessingThreads.TextAlign = ContentAlignment.TopCenter;
            // 
            // lbTestResults
            // 
            lbTestResults.AutoSize = true;
            lbTestResults.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbTestResults.ForeColor = Color.Black;
            lbTestResults.Location = new Point(10, 25);
            lbTestResults.Name = "lbTestResults";
            lbTestResults.Size = new Size(63, 13);
            lbTestResults.TabIndex = 12;
            // 
            // lbProcessing
            // 
            lbProcessing.AutoSize = true;
            lbProcessing.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbProcessing.ForeColor = Color.Black;
            lbProcessing.Location = new Point(10, 61);
            lbProcessing.Name = "lbProcessing";
            lbProcessing.Size = new Size(85, 13);
            lbProcessing.TabIndex = 10;
            // 
            // lbCoreUtilisation
            // 
            lbCoreUtilisation.AutoSize = true;
            lbCoreUtilisation.Font = new Font(DefaultFont.FontFamily, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbCoreUtilisation.ForeColor = Color.Black;
            lbCoreUtilisation.Location = new Point(10, 96);
            lbCoreUtilisation.Name = "lbCoreUtilisation";
            lbCoreUtilisation.Size = new Size(87, 13);
            lbCoreUtilisation.TabIndex = 9;
            // 
            // testStatusPie
            // 
            testStatusPie.BorderColor = Color.Black;
            testStatusPie.Location = new Point(114, 26);
            testStatusPie.Name = "testStatusPie";
            testStatusPie.Size = new Size(218, 13);
            testStatusPie.TabIndex = 19;
            // 
            // heStatusPie
            // 
            heStatusPie.BorderColor = Color.Black;
            heStatusPie.Location = new Point(114, 62);
            heStatusPie.Name = "heStatusPie";
            heStatusPie.Size = new Size(218, 13);
            heStatusPie.TabIndex = 18;
            // 
            // taskQueuePie
            // 
            taskQueuePie.BorderColor = Color.Black;
            taskQueuePie.Location = new Point(114, 97);
            taskQueuePie.Name = "taskQueuePie";
            taskQueuePie.Size = new Size(218, 13);
            taskQueuePie.TabIndex = 17;
            // 
            // StatusIconWindow
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(224, 224, 224);
            ClientSize = new Size(392, 184);
            Controls.Add(pnlMain);
            FormBorderStyle = FormBorderStyle.None;
            Name = "StatusIconWindow";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "StatusIconWindow";
            pnlMain.ResumeLayout(false);
            pnlMain.PerformLayout();
            pnlEngineStatus.ResumeLayout(false);
            pnlEngineStatus.PerformLayout();
            pnlTasks.ResumeLayout(false);
            pnlTasks.PerformLayout();
            ((ISupportInitialize)imgActiveBranchTick).EndInit();
            pnlContent.ResumeLayout(false);
            pnlContent.PerformLayout();
            ((ISupportInitialize)imgSeparator).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}

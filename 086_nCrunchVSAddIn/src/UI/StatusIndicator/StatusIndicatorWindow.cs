/*
 * Shows a two-pane status indicator: a splitter holds a clickable state label and a tray image,
 * and both are sized to fill the window and refreshed from events. Initialise clears the display
 * and subscribes to StatusIndicatorUpdatedEvent on the main thread. Each update sets the text,
 * colour, image and tooltips, but only while the window is open. Resizes, splitter moves, opening
 * and ApplySettings all go through ApplyControlSizes, which reorients the splitter, refits the
 * label font and publishes the new image size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.StatusIndicator;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.TestTree;
using JalsaLix.Model.Client.BugReports;
using Control = System.Windows.Forms.Control;
using Font = System.Drawing.Font;

namespace nCrunch.VSAddIn.UI.StatusIndicator
{
	public class StatusIndicatorWindow : DataAwareWindow<StatusIndicatorSynchroniser>
	{
		private IContainer components;
		private SplitContainer _mainSplitter;
		private PictureBox _trayImage;
		private Label _stateDisplay;
		private ToolTip _toolTipProvider;

		public StatusIndicatorWindow()
		{
			InitializeComponent();

			// Subscribed in the constructor, so colour changes reach the window from creation
			// onward, not only after Initialise.
			EventRouter.SubscribeTo<UIColorsChangedEvent>((d) => ApplyColors(), EventSubscriptionThread.MainThread, null);
		}

		protected override bool AutoResizeWhenSizeIsWrong => false;

		protected override void Initialise()
		{
			base.Initialise();
			ClearData();
			// Updates are delivered on the main thread, so ApplyStatus can touch the controls
			// directly.
			EventRouter.SubscribeTo<StatusIndicatorUpdatedEvent>((d) => ApplyStatus(d), EventSubscriptionThread.MainThread, null);
			ApplyColors();
		}

		protected override void ApplySettings()
		{
			base.ApplySettings();
			// Binds the splitter to the stored StatusIndicatorSplitterDistance setting, and every
			// later splitter move runs ApplyControlSizes again.
			new SplitterDistanceStorage(_mainSplitter, ServiceLocator.Get<ClientSettings>().StatusIndicatorSplitterDistance, 15)
				.OnMoveAction = ApplyControlSizes;
			ApplyControlSizes();
		}

		private void ApplyColors()
		{
			var stateColor = ServiceLocator.Get<ColorCoordinator>().CurrentForegroundColor;
			var backgroundColor = ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor;

			BackColor = Color.FromArgb(backgroundColor.ToArgb());
			ForeColor = Color.FromArgb(stateColor.ToArgb());

			_stateDisplay.BackColor = BackColor;

			// The splitter bar takes the background colour tinted toward the state colour, so it
			// differs slightly from the rest of the window.
			var splitterColor = backgroundColor.Tint(stateColor, 10);
			_mainSplitter.BackColor = Color.FromArgb(splitterColor.ToArgb());

			_trayImage.BackgroundImage = (backgroundColor.IsDark ? ResourceImages.nCrunchTrayButtonNormal : ResourceImages.nCrunchTrayButtonNormalCursor);
		}

		public override void OnOpen()
		{
			base.OnOpen();
			ApplyControlSizes();
		}

		private void ApplyControlSizes()
		{
			// A window wider than it is tall, such as the designer's 426x41, gets a Vertical
			// splitter with label and image side by side; a taller window stacks them.
			_mainSplitter.Orientation = (Width > Height) ? Orientation.Vertical : Orientation.Horizontal;
			_mainSplitter.Height = Height;
			_mainSplitter.Width = Width;

			_trayImage.Width = _mainSplitter.Panel2.Width;
			_trayImage.Height = _mainSplitter.Panel2.Height;

			_stateDisplay.Width = _mainSplitter.Panel1.Width;
			_stateDisplay.Height = _mainSplitter.Panel1.Height;

			// The image stays hidden after every resize until the next status event makes it
			// visible again.
			_trayImage.Visible = false;

			_stateDisplay.Font = GetStateDisplayFont();

			EventRouter.Publish(new StatusIndicatorResizedEvent(_trayImage.Width, _trayImage.Height));
		}

		private void ApplyStatus(StatusIndicatorUpdatedEvent statusUpdateEvent)
		{
			// Events that arrive while the window is closed are dropped, not queued.
			if (!IsOpen)
				return;

			_trayImage.Visible = true;
			_stateDisplay.Text = statusUpdateEvent.MainIndicatorText;
			_stateDisplay.ForeColor = statusUpdateEvent.MainIndicatorColor;
			_trayImage.Image = statusUpdateEvent.IndicatorImage;
			// The font is refitted here because the fit depends on the new text.
			_stateDisplay.Font = GetStateDisplayFont();
			_toolTipProvider.SetToolTip(_stateDisplay, statusUpdateEvent.ToolTip);
			_toolTipProvider.SetToolTip(_trayImage, statusUpdateEvent.IndicatorToolTip);
		}

		public override string Caption => "nCrunch";

		protected override void ClearData()
		{
			_trayImage.Visible = false;
			// Placeholder text shown until the first status event arrives.
			_stateDisplay.Text = "??";
			_stateDisplay.ForeColor = Color.Blue;
			_toolTipProvider.SetToolTip(_stateDisplay, String.Empty);
			_toolTipProvider.SetToolTip(_trayImage, String.Empty);
		}

		/// <summary>
		/// Resize handler that runs the layout inside ErrorHandler.DoWithErrorHandling.
		/// </summary>
		private void ApplyControlSizes(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(ApplyControlSizes, null);
		}

		/// <summary>
		/// Steps down from 42pt in 0.5pt steps and returns the first font whose measured text fits
		/// both 80% of the label width and its full height. For example, a 60px-wide label allows
		/// 48px of text. If no size above 2pt fits, the last font tried (2.5pt) is returned.
		/// </summary>
		private Font GetStateDisplayFont()
		{
			var text = _stateDisplay.Text;
			var maximumWidth = (int) (_stateDisplay.Width * 0.8);
			var maximumHeight = _stateDisplay.Height;
			var fitSize = new Font(_stateDisplay.Font.Name, _stateDisplay.Font.Size);

			using (var graphics = CreateGraphics())
			{
				for (var fontSize = 42f; fontSize > 2; fontSize -= 0.5f)
				{
					fitSize = new Font(_stateDisplay.Font.Name, fontSize);
					var size = graphics.MeasureString(text, fitSize);
					if (size.Width <= maximumWidth &&
					    size.Height <= maximumHeight)
						return fitSize;
				}
			}

			return fitSize;
		}

		/// <summary>
		/// Clicking the label shows the tests window and queues ActivateInfoSpring as a UI action;
		/// any failure is logged, not rethrown.
		/// </summary>
		private void OnSpringClicked(object sender, EventArgs e)
		{
			try
			{
				TestsWindow.ShowAndFocus();
				QueuedActionHandler.QueueUIAction(() => ServiceLocator.Get<ClientMain>().ActivateInfoSpring(), false);
			}
			catch (Exception ex)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(ex);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
			_mainSplitter = new SplitContainer();
			_stateDisplay = new Label();
			_trayImage = new PictureBox();
			_toolTipProvider = new ToolTip(components);
			_mainSplitter.Panel1.SuspendLayout();
			_mainSplitter.Panel2.SuspendLayout();
			_mainSplitter.SuspendLayout();
			((ISupportInitialize) _trayImage).BeginInit();
			SuspendLayout();

			_mainSplitter.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_mainSplitter.Location = new Point(0, 0);
			_mainSplitter.Name = nameof(_mainSplitter);
			_mainSplitter.Panel1.Controls.Add(_stateDisplay);
			_mainSplitter.Panel1.Text = "";
			_mainSplitter.Panel2.Controls.Add(_trayImage);
			_mainSplitter.Panel2.Text = "";
			_mainSplitter.Size = new Size(426, 41);
			_mainSplitter.SplitterDistance = 62;
			_mainSplitter.SplitterWidth = 5;
			_mainSplitter.TabIndex = 1;
			_mainSplitter.Text = "";

			_stateDisplay.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_stateDisplay.Cursor = Cursors.Hand;
			_stateDisplay.Font = new Font(FontFamily.GenericSansSerif, 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
			_stateDisplay.ForeColor = Color.Blue;
			_stateDisplay.Location = new Point(0, 0);
			_stateDisplay.Name = nameof(_stateDisplay);
			_stateDisplay.Size = new Size(60, 41);
			_stateDisplay.TabIndex = 6;
			_stateDisplay.Text = "??";
			_stateDisplay.TextAlign = ContentAlignment.MiddleCenter;
			_stateDisplay.Margin = new Padding(0, 0, 0, 0);
			_toolTipProvider.SetToolTip(_stateDisplay, "");
			_stateDisplay.Click += OnSpringClicked;

			_trayImage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_trayImage.Location = new Point(0, 0);
			_trayImage.Name = nameof(_trayImage);
			_trayImage.Size = new Size(359, 41);
			_trayImage.TabIndex = 1;
			_trayImage.TabStop = false;

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.White;
			Controls.Add(_mainSplitter);
			MinimumSize = new Size(10, 10);
			Name = nameof(StatusIndicatorWindow);
			Size = new Size(426, 41);
			Resize += ApplyControlSizes;

			_mainSplitter.Panel1.ResumeLayout(false);
			_mainSplitter.Panel2.ResumeLayout(false);
			_mainSplitter.ResumeLayout(false);
			((ISupportInitialize) _trayImage).EndInit();
			ResumeLayout(false);
		}
	}
}

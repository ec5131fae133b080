/*
 * Hosts a coverage context menu on a borderless 1x1 form. BindToMarker records the marker, point,
 * parent window and document line, and ShowContextMenu then builds a menu from the marker's
 * command context and shows it at that point. A 250 ms watchdog timer queues VerifyDisplayState on
 * the UI thread to log focus and foreground state, and CloseContextMenu will not close the menu in
 * its first 500 ms, showing and focusing it again instead. Shift+F10 opens the menu, and when the
 * form loses activation it either closes the host popup or reactivates itself, depending on
 * CloseOnDeactivate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using NCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class RiderCoveragePopupWindow : CoveragePopupWindow
    {
        /// <summary>
        /// Set by BindToMarker; ShowContextMenu dereferences it, so binding must happen before the
        /// menu is requested.
        /// </summary>
        private CoverageMarker _marker;
        private List<TreeGridRow> _rows;
        private Graphics _graphics;
        private IntPtr _parentWindow;
        private Point _position;
        private int _testCount;
        private SelectedDocumentLine _documentLine;
        private IUIScaling _uiScaling;
        /// <summary>
        /// Replaced by every ShowContextMenu call that gets past the open-menu check; while it is
        /// null, VerifyDisplayState has nothing to check.
        /// </summary>
        private ContextMenuStrip _contextMenu;
        /// <summary>
        /// When the menu was last shown. Before any show it holds DateTime.MinValue, so
        /// HasContextMenuExpired reports true.
        /// </summary>
        private DateTime _contextMenuCreated;
        private ITimer _watchdogTimer;
        /// <summary>
        /// True from just before the menu is shown until it is closed; ShowContextMenu returns
        /// early while it is set, so a second menu cannot open.
        /// </summary>
        private bool _contextMenuUp;
        private System.ComponentModel.IContainer components = null;

        public RiderCoveragePopupWindow(ICoveragePopup hostPopup, ImageList imageList)
        : base(hostPopup)
        {
            // InitializeComponent also attaches the Deactivate handler that closes or reactivates
            // the popup; the Deactivate handler added below only logs.
            InitializeComponent();

            Deactivate += OnDeactivate;
            LostFocus += OnLostFocus;
            Activated += OnActivated;
            Shown += OnShown;

            // The timer callback, WatchAndRepairUI, only queues VerifyDisplayState as a UI action
            // and does not run the check itself.
            _watchdogTimer = new TimerFactory().CreateTimer(TimeSpan.FromMilliseconds(250), WatchAndRepairUI, false, true);
            // The handler only drops the cached Graphics object.
            EventRouter.SubscribeTo<UiScalingChangedEvent>(OnUiScalingChanged);
        }

        private Graphics GetGraphics()
        {
            if (_graphics == null)
            {
                _graphics = CreateGraphics();
            }

            return _graphics;
        }

        /// <summary>
        /// Resolves the service on first read and caches it; ShowContextMenu looks IUIScaling up in
        /// the locator directly instead.
        /// </summary>
        public IUIScaling UiScaling => _uiScaling ?? (_uiScaling = ServiceLocator.Get<IUIScaling>());

        /// <summary>
        /// This handler and the three below it, like the menu focus handlers further down, only
        /// write diagnostic log lines and change no state.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            Logger.LogLine(LogVerbosity.Diagnostic, $"Shown (context menu up: {_contextMenuUp})");
        }

        private void OnActivated(object sender, EventArgs e)
        {
            Logger.LogLine(LogVerbosity.Diagnostic, $"Activated (context menu up: {_contextMenuUp})");
        }

        private void OnLostFocus(object sender, EventArgs e)
        {
            Logger.LogLine(LogVerbosity.Diagnostic, $"Lost focus (context menu up: {_contextMenuUp})");
        }

        private void OnDeactivate(object sender, EventArgs e)
        {
            Logger.LogLine(LogVerbosity.Diagnostic, $"Deactivated (context menu up: {_contextMenuUp})");
        }

        /// <summary>
        /// Runs on the UI thread through the watchdog. It compares the Win32 focus and foreground
        /// windows with the menu's and the form's handles, logs the outcome and re-arms the timer.
        /// With no menu yet it returns before Start, so this call does not re-arm the watchdog.
        /// </summary>
        private void VerifyDisplayState()
        {
            try
            {
                var menuHandle = IntPtr.Zero;

                var menuHasFocus = false;

                if (_contextMenu == null)
                    return;

                // Reading Handle creates the menu's native window if it does not exist yet.
                menuHandle = _contextMenu.Handle;

                menuHasFocus = _contextMenu.Focused;
                var focus = Win32.GetFocus();
                var menuIsFocused = focus == menuHandle;

                var activeWindow = Win32.GetForegroundWindow();
                var menuIsActive = menuHandle == activeWindow;

                Logger.LogLine(LogVerbosity.Diagnostic, $"Menu visible: {_contextMenu.Visible}, context menu up: {_contextMenuUp}, window is active: {activeWindow == Handle}, form is focused: {focus == Handle}, menuIsFocused: {menuIsFocused}, menuIsActive: {menuIsActive}, menu focused: {menuHasFocus} {HasContextMenuExpired()}");

                _watchdogTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.LogLine(LogVerbosity.Diagnostic, $"Verify display hit exception: {ex}");
            }
        }

        /// <summary>
        /// Stores what ShowContextMenu will need, makes the form a 1x1 non-top-level window with
        /// the current theme background and starts the watchdog. It does not show the menu itself.
        /// </summary>
        public void BindToMarker(CoverageMarker marker, IntPtr parentWindow, Point position, SelectedDocumentLine documentLine)
        {
            _documentLine = documentLine;
            _position = position;
            _parentWindow = parentWindow;
            _marker = marker;

            var relevantTests = marker.GetRelevantTests();

            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

            var foreColor = colorCoordinator.CurrentForegroundColor;
            var backColor = colorCoordinator.CurrentBackgroundColor;

            // Rebuilding the colour from its ARGB value keeps only the raw colour and drops any
            // named or system colour identity.
            BackColor = Color.FromArgb(backColor.ToArgb());

            _testCount = relevantTests.Count;

            TopLevel = false;
            Height = 1;
            Width = 1;

            _watchdogTimer.Start();
        }

        /// <summary>
        /// Shift+F10, the usual keyboard shortcut for a context menu, opens the menu. Returning
        /// true marks the key as handled so the base class skips it. Errors go to ErrorHandler
        /// instead of escaping message processing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.F10 | Keys.Shift))
            {
                ErrorHandler.DoWithErrorHandling(ShowContextMenu);

                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Builds a new menu from the marker's command context each time and shows it at the bound
        /// screen point. It does nothing while a menu is already up or when the controller returns
        /// no items.
        /// </summary>
        internal void ShowContextMenu()
        {
            if (_contextMenuUp)
                return;

            // The context carries the bound point, line number and file, plus this form's handle
            // as an extra object.
            var commandContext = _marker
                .CreateCommandContext(_position, _documentLine.LineNumber, _documentLine.DocumentFilePath)
                .WithObject(Handle);

            // The scaling factor is taken for this form's handle, and the system DPI is passed to
            // the menu builder separately.
            var scalingFactor = ServiceLocator.Get<IUIScaling>().GetScalingFactor(Handle);

            using (new PerformanceCriticalSection("Coverage popup context menu creation", 250))
            {
                _contextMenu = ServiceLocator
                        .Get<IContextualCommandController>()
                        .GetContextMenuForContext(commandContext, true, scalingFactor, ServiceLocator.Get<IUIScaling>().GetSystemDpi());

                // An empty menu returns before _contextMenuUp is set, so a later call can try
                // again; the empty menu stays in _contextMenu.
                if (_contextMenu.Items.Count == 0)
                    return;

                var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();

                _contextMenu.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);

                // Set before the handlers are attached and before Show, so any focus or close
                // event raised while showing sees the menu as up.
                _contextMenuUp = true;

                _contextMenu.LostFocus += OnContextMenuLostFocus;
                _contextMenu.GotFocus += OnContextMenuGotFocus;
                _contextMenu.Closed += OnContextMenuClosed;

                _contextMenu.Show(_position.X, _position.Y);
                // Taken after Show returns, so the 500 ms grace period counts from when the menu
                // is on screen.
                _contextMenuCreated = DateTime.Now;
                _watchdogTimer.Start();
            }
        }

        /// <summary>
        /// Clears the up flag and then runs the close logic. If the menu closes within 500 ms of
        /// being shown, CloseContextMenu shows and focuses it again, and the flag stays false.
        /// </summary>
        private void OnContextMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _contextMenuUp = false;

            CloseContextMenu();

            Logger.LogLine(LogVerbosity.Diagnostic, $"Context Menu closed: {_contextMenuUp}");
        }

        private void OnContextMenuGotFocus(object sender, EventArgs e)
        {
            Logger.LogLine(LogVerbosity.Diagnostic, $"Context Menu got focus (context menu up: {_contextMenuUp})");
        }

        /// <summary>
        /// Losing focus runs the close logic only while the menu is marked up; within the first 500
        /// ms that logic brings the menu back instead of closing it.
        /// </summary>
        private void OnContextMenuLostFocus(object sender, EventArgs e)
        {
            Logger.LogLine(LogVerbosity.Diagnostic, $"Context Menu lost focus (context menu up: {_contextMenuUp})");

            if (_contextMenuUp)
                CloseContextMenu();
        }

        /// <summary>
        /// After the grace period it stops the watchdog, clears the flag, closes the menu and
        /// detaches the focus handlers; within it, it shows the menu if hidden and focuses it. For
        /// example, a focus loss 200 ms after Show brings the menu back, and one at 800 ms closes
        /// it.
        /// </summary>
        private void CloseContextMenu()
        {
            try
            {
                if (HasContextMenuExpired())
                {
                    Logger.LogLine(LogVerbosity.Diagnostic, $"Closing and removing context menu up: {_contextMenuUp}");
                    _watchdogTimer?.Stop();
                    _contextMenuUp = false;
                    _contextMenu.Close();
                    _contextMenu.LostFocus -= OnContextMenuLostFocus;
                    _contextMenu.GotFocus -= OnContextMenuGotFocus;
                }
                else
                {
                    Logger.LogLine(LogVerbosity.Diagnostic, $"Limiting closing, context menu up: {_contextMenuUp}");
                    if (!_contextMenu.Visible)
                        _contextMenu?.Show();

                    _contextMenu?.Focus();
                }
            }
            catch (Exception e)
            {
                Logger.LogLine(LogVerbosity.Diagnostic, $"Close and remove menu hit exception: {e}");
            }
        }

        /// <summary>
        /// Compares local clock time with the last show time plus 500 ms: a menu shown at
        /// 10:00:00.000 counts as expired from 10:00:00.501.
        /// </summary>
        private bool HasContextMenuExpired()
        {
            var now = DateTime.Now;

            return now > _contextMenuCreated.AddMilliseconds(500);
        }

        /// <summary>
        /// Routes the Deactivate event wired in InitializeComponent through
        /// doWithExceptionHandling.
        /// </summary>
        private void OnFormDeactivateEvent(object sender, EventArgs e) => doWithExceptionHandling(OnFormDeactivate);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up a borderless form that does not appear in the taskbar and attaches the
        /// Deactivate handler that drives OnFormDeactivate.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(RiderCoveragePopupWindow));

            SuspendLayout();

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            ClientSize = new Size(61, 61);
            FormBorderStyle = FormBorderStyle.None;
            Icon = ((Icon) resources.GetObject("$this.Icon"));
            Name = "RiderCoveragePopupWindow";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "nCrunch Coverage";
            Deactivate += OnFormDeactivateEvent;

            ResumeLayout(false);
        }

        /// <summary>
        /// Timer callback; the display check itself runs later as a queued UI action.
        /// </summary>
        private void WatchAndRepairUI() => QueuedActionHandler.QueueUIAction(VerifyDisplayState);

        /// <summary>
        /// Dropping the cached Graphics makes GetGraphics create a fresh one, matching the new
        /// scaling, on next use.
        /// </summary>
        private void OnUiScalingChanged(UiScalingChangedEvent e) => _graphics = null;

        /// <summary>
        /// With CloseOnDeactivate set, losing activation closes the whole popup through the host;
        /// otherwise the form is reactivated. RiderPopupShower clears the flag while it shows and
        /// activates the window, so deactivations during those calls do not close the popup.
        /// </summary>
        private void OnFormDeactivate()
        {
            if (CloseOnDeactivate)
            {
                _hostPopup.ClosePopup();
                return;
            }

            // Queued rather than called directly, so reactivation runs after the current
            // deactivation has been handled.
            QueuedActionHandler.QueueUIAction(ReactivatePopup);
        }

        private void ReactivatePopup()
        {
            Activate();
            BringToFront();
        }
    }
}

/*
 * Lists the tests relevant to a coverage marker in a borderless popup grid, lets the user run the
 * default command on the focused test, and opens a context menu for the selected tests.
 * BindToMarker must run first. It stores the marker, parent window, position and document line,
 * wraps each test as a row, sorts and binds the rows, restores the saved column layout, applies
 * colours and header text, and sizes the window. Later grid events reuse that stored state: a
 * resize request resizes again, a sort change re-sorts and rebinds the same rows, and a layout
 * change is saved to client settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.UI;
using nCrunch.Client.UI.CoveragePopupWindow;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.UI.TreeGridControl;
using TreeGrid=nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;


namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class TestListCoveragePopupWindow : CoveragePopupWindow
    {
        /// <summary>
        /// Rows built from the marker's relevant tests. Each sort replaces this list rather than
        /// sorting it in place, so the grid must be rebound afterwards.
        /// </summary>
        private List<TreeGridRow> _Tests;
        /// <summary>
        /// Test count from the last bind, kept so a resize requested by the grid can size the
        /// window again.
        /// </summary>
        private int _TotalTests;

        /// <summary>
        /// These four values are kept from BindToMarker. The parent window and position feed later
        /// resizes, and the document line goes into the Shift+F10 context menu.
        /// </summary>
        private CoverageMarker _Marker;
        /// <summary>
        /// Cached Graphics used to measure the header text. It is cleared when UI scaling changes,
        /// so the next measurement creates one for the new scaling.
        /// </summary>
        private Graphics _Graphics;
        private IntPtr _ParentWindow;
        private Point _Position;
        private SelectedDocumentLine _DocumentLine;

        private IUIScaling _uiScaling;

        private System.ComponentModel.IContainer components = null;
        private ToolStripMenuItem toolStripMenuItem1;

        public TestListCoveragePopupWindow(ICoveragePopup hostPopup, System.Windows.Forms.ImageList imageList)
            : base(hostPopup)
        {
            InitializeComponent();
            _TestTree.TreeImagesPrimary = imageList;

            EventRouter.SubscribeTo<UiScalingChangedEvent>(e => _Graphics = null, EventSubscriptionThread.UiThread);
        }

        private Graphics GetGraphics()
        {
            if (_Graphics == null)
                _Graphics = CreateGraphics();
            return _Graphics;
        }

        /// <summary>
        /// Resolved from the ServiceLocator on first access and cached after that.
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
        /// With no user sort columns, tests that ran successfully come first, because
        /// OrderByDescending on a bool puts true before false, and ties are ordered by name.
        /// Otherwise the grid's own sort order is applied. The cast assumes every row is a
        /// CoveragePopupTest, as BindToMarker builds them.
        /// </summary>
        private void GetOrApplyDefaultSort()
        {
            if (_TestTree.DataSortOrder.Count == 0)
            {
                _Tests = _Tests.Cast<CoveragePopupTest>().OrderByDescending(s => s.RanSuccessfully)
                    .ThenBy(s => s.Name)
                    .Cast<TreeGridRow>().ToList();
            }
            else
            {
                _Tests = TreeGridRow.SortRows(_Tests, _TestTree.DataSortOrder);
            }
        }

        public void BindToMarker(CoverageMarker marker, IntPtr parentWindow, Point position, SelectedDocumentLine documentLine)
        {
            _DocumentLine = documentLine;
            _Position = position;
            _ParentWindow = parentWindow;
            _Marker = marker;

            var relevantTests = marker.GetRelevantTests();
            _Tests = relevantTests.Select(simplifiedTest => (TreeGridRow) new CoveragePopupTest(simplifiedTest)).ToList();
            
            GetOrApplyDefaultSort();
            
            _TestTree.BindToRows(new TreeGridRowCollection(_Tests), typeof (CoveragePopupTest));


            var layoutData = ServiceLocator.Get<ClientSettings>().TestListTreeLayout.Get();
            if (layoutData != null)
                _TestTree.SetTreeLayoutData(layoutData);

            // Clears the selection and focuses the first row, which is null when there are no
            // tests, so Enter acts on the first test straight away.
            _TestTree.SetSelection(new CoveragePopupTest[] { });
            _TestTree.FocusedRow = _Tests.FirstOrDefault();
            _TestTree.ScrollToTop();
            _TestTree.Focus();

            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            var foreground = colorCoordinator.CurrentForegroundColor;
            var background = colorCoordinator.CurrentBackgroundColor;
            _TestTree.SetColors(foreground, background);
            // Rebuilding each colour from its ARGB value gives a plain colour with the same
            // components.
            _label1.ForeColor = Color.FromArgb(foreground.ToArgb());
            BackColor = Color.FromArgb(background.ToArgb());

            _TotalTests = relevantTests.Count;
            // The header says "entering" if the marker has any entering tests and "exiting"
            // otherwise. The suffix is empty only for exactly one test, so 1 test gives no "s" and
            // 16 tests gives "s".
            _label1.Text = string.Format(Resources.TestList_Header, marker.EnteringTests.Any() ? "entering" : "exiting", marker.LineNumber, _TotalTests, _TotalTests == 1 ? string.Empty : "s");

            // Sizing must come after the header text is set, because the width calculation
            // measures that text.
            ResizeTestListWindow(_TotalTests, _ParentWindow, _Position);

            _TestTree.ShrinkLargestColumnForBestFit();
        }

        /// <summary>
        /// The label font is scaled by the window's scaling divided by the system DPI, and the
        /// label height is 23 times the window scaling, truncated to an int (1.5 gives 34). The
        /// window shows at most 11 rows plus a header line. With a line height of 20, 3 tests give
        /// 80 plus the label plus 2, while 30 tests stop at 240.
        /// </summary>
        private void ResizeTestListWindow(int totalTests, IntPtr parentWindow, Point position)
        {
            var monitorScalingFactor = ServiceLocator.Get<IUIScaling>().GetSystemDPI();
            var currentWindowScalingFactor = UiScaling.GetScalingFactor(this);
            var monitor2x = currentWindowScalingFactor/monitorScalingFactor;
            _label1.Font = new Font(_label1.Font.FontFamily, 8.25f * (float)(monitor2x), _label1.Font.Style);

            _label1.Height = (int)(23 * currentWindowScalingFactor);
            panel1.Top = _label1.Height;
            // The panel is anchored on all sides, so it also stretches when Height is reassigned
            // below.
            panel1.Height = Height - panel1.Top;

            var lineHeight = _TestTree.LineHeight;
            Height = Math.Min(lineHeight*(totalTests + 1), lineHeight*12) + _label1.Height + 2;

            // The width is the larger of the column widths plus 80 and the measured header text.
            // CalculateWidth then fits it against the parent window and position.
            var w1 = _TestTree.CalculateAndApplyWidthRequiredForColumns() + 80;
            var w2 = GetGraphics().MeasureString(_label1.Text, _label1.Font).Width;

            Width = CalculateWidth(parentWindow, position, Math.Max(w1, (int)w2));

            _TestTree.Left = 1;
            _TestTree.Top = 0;
            _TestTree.Width = _TestTree.Parent.Width;
            _TestTree.Height = _TestTree.Parent.Height;
        }

        private void TestTreeOnDoubleClick(object sender, EventArgs eventArgs)
        {
            doWithExceptionHandling(Go);
        }

        /// <summary>
        /// Shift+F10 opens the context menu for the document line and the selected tests. Returning
        /// true marks the key as handled, so the base form does not process it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.F10 | Keys.Shift))
            {
                ErrorHandler.DoWithErrorHandling(() =>
                {
                    ContextMenuHelper.OpenContextMenu(new CommandContext()
                        .WithObject(_DocumentLine)
                        .WithObjects(GetSelectedTests())
                        .WithAdjective("selected"),
                        UiScaling.GetScalingFactor(this));
                });
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void TestTreeOnKeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyChar 13 is the carriage return sent by Enter.
            doWithExceptionHandling(() => { if (e.KeyChar == 13) Go(); });
        }

        private void TestTreeOnMouseUp(object sender, MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => { if (e.Button == MouseButtons.Right) ShowContextMenu(); });
        }

        private SimplifiedTest[] GetSelectedTests()
        {
            return _TestTree.GetSelection().Cast<CoveragePopupTest>().Select(t => t.Test).ToArray();
        }

        /// <summary>
        /// Acts on the focused row rather than the selection, and does nothing when no row is
        /// focused. The popup closes once the default command has been issued.
        /// </summary>
        private void Go()
        {
            var selectedRow = _TestTree.FocusedRow;
            if (selectedRow == null)
                return;

            var selectedTest = (CoveragePopupTest)selectedRow;
            var commandContext = new CommandContext().WithObject(selectedTest.Test).WithAdjective("selected");
            ServiceLocator.Get<IContextualCommandController>().ExecuteDefaultCommand(commandContext);
            _hostPopup.ClosePopup();
        }

        private void TreeGridOnCloseContextMenu(object sender, ToolStripDropDownClosedEventArgs e)
        {
            closeContextMenu(e);
        }

        private void TreeGridOnSortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(SortTreeBasedOnOrderChange);
        }

        private void OnDeactivate(object sender, EventArgs e)
        {
            doWithExceptionHandling(CloseOnWindowDeactivatedOrClicked);
        }

        /// <summary>
        /// Resizes again with the values stored by the last BindToMarker.
        /// </summary>
        private void testTree_RequiresResize(object sender, EventArgs e)
        {
            ResizeTestListWindow(_TotalTests, _ParentWindow, _Position);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TestListCoveragePopupWindow));
            this.panel1 = new System.Windows.Forms.Panel();
            this._TestTree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
            this._label1 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this._TestTree);
            this.panel1.Location = new System.Drawing.Point(0, 22);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(753, 136);
            this.panel1.TabIndex = 5;
            // 
            // _TestTree
            // 
            this._TestTree.AllowColumnActions = true;
            this._TestTree.AllowDrop = true;
            this._TestTree.BackColor = System.Drawing.Color.White;
            this._TestTree.DrawCellBorder = true;
            this._TestTree.DrawHighlightedSelectedRow = true;
            this._TestTree.Location = new System.Drawing.Point(1, 0);
            this._TestTree.Name = "_TestTree";
            this._TestTree.ShowColumnHeaders = true;
            this._TestTree.Size = new System.Drawing.Size(751, 135);
            this._TestTree.TabIndex = 1;
            this._TestTree.Text = "_TestTree";
            this._TestTree.TreeImagesPrimary = null;
            this._TestTree.TreeImagesSecondary = null;
            this._TestTree.RequiresResize += new nCrunch.VSAddIn.UI.TreeGridControl.RequiresResizeHandler(this.testTree_RequiresResize);
            this._TestTree.LayoutUpdated += new EventHandler(this.testTree_OnLayoutUpdated);
            this._TestTree.SortOrderChanged += new System.EventHandler(this.TreeGridOnSortOrderChanged);
            this._TestTree.DoubleClick += new System.EventHandler(this.TestTreeOnDoubleClick);
            this._TestTree.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TestTreeOnKeyPress);
            this._TestTree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.TestTreeOnMouseUp);
            // 
            // label1
            // 
            this._label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._label1.BackColor = System.Drawing.Color.Transparent;
            this._label1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._label1.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._label1.Location = new System.Drawing.Point(0, 0);
            this._label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this._label1.Name = "label1";
            this._label1.Padding = new System.Windows.Forms.Padding(3, 3, 0, 2);
            this._label1.Size = new System.Drawing.Size(753, 23);
            this._label1.TabIndex = 4;
            this._label1.Text = "Tests which entered this line of code (16):";
            // 
            // TestListCoveragePopupWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(753, 158);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this._label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TestListCoveragePopupWindow";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "CoveragePopupWindow";
            this.Deactivate += new System.EventHandler(this.OnDeactivate);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private Panel panel1;
        private Label _label1;
        private TreeGrid _TestTree;

        /// <summary>
        /// Every layout change is saved, so the next BindToMarker restores it through
        /// TestListTreeLayout.
        /// </summary>
        private void testTree_OnLayoutUpdated(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(storeCurrentTestListLayout);
        }

        /// <summary>
        /// Re-sorts with the grid's new order, or with the default order if no sort columns remain,
        /// then rebinds because sorting produced a new list.
        /// </summary>
        private void SortTreeBasedOnOrderChange()
        {
            GetOrApplyDefaultSort();
            _TestTree.BindToRows(new TreeGridRowCollection(_Tests), typeof(CoveragePopupTest));
        }

        private void CloseOnWindowDeactivatedOrClicked()
        {
            if (CloseOnDeactivate)
            {
                _hostPopup.ClosePopup();
            }
            else
            {
                // When the popup must stay open, reactivation is queued on the UI rather than run
                // inside the deactivation handler.
                QueuedActionHandler.QueueUIAction(() =>
                {
                    Activate();
                    BringToFront();
                }, false);
            }
        }

        /// <summary>
        /// Writes the grid layout to the TestListTreeLayout setting through a
        /// SnapshotSettingsTarget.
        /// </summary>
        private void storeCurrentTestListLayout()
        {
            var clientSettings = ServiceLocator.Get<IClientSettingsBlock>();
            var setting = new TargetedSetting(ServiceLocator.Get<ClientSettings>().TestListTreeLayout, new SnapshotSettingsTarget(false));
            clientSettings.SetSettingValue(setting, _TestTree.GetTreeLayoutData());
        }
    }
}

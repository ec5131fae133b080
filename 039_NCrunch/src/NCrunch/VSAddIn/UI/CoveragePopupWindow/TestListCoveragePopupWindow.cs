namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Windows.Forms;
  using nCrunch.Client.Model;
  using nCrunch.Client.Model.CodeCoverage.UI;
  using nCrunch.Client.Settings;
  using nCrunch.Client.UI;
  using nCrunch.Client.UI.ContextualCommands;
  using nCrunch.Client.UI.CoveragePopupWindow;
  using nCrunch.Client.UI.TreeGridControl;
  using nCrunch.Common;
  using nCrunch.Common.EventPiping;
  using nCrunch.Core;
  using nCrunch.Core.Settings;
  using nCrunch.Core.Threading;
  using nCrunch.VSAddIn.UI.EnvironmentSpecific;
  using nCrunch.VSAddIn.UI.TreeGridControl;
  using ErrorHandler = nCrunch.Common.ErrorHandler;

  /// <summary>
  /// Popup listing the tests relevant to one coverage marker line. Rows are rebuilt on every
  /// BindToMarker and re-sorted whenever the user changes the sort columns.
  /// </summary>
  public class TestListCoveragePopupWindow : CoveragePopupWindow
  {
    private CoverageMarker _marker;
    private System.Collections.Generic.List<TreeGridRow> _treeRows;
    private System.Drawing.Graphics _graphics;
    private IntPtr _parentWindow;
    private Point _position;
    private int _relevantTestsCount;
    private SelectedDocumentLine _documentLine;

    private IUIScaling _uiScaling;

    /// <summary>
    /// Created on first use and dropped when UI scaling changes, so text is measured against a
    /// context for the current scale.
    /// </summary>
    private Graphics Graphics => _graphics ?? (_graphics = this.CreateGraphics());

    /// <summary>
    /// Gets UI scaling service.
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
    /// Initializes a new instance of the <see cref="TestListCoveragePopupWindow"/> class.
    /// </summary>
    /// <param name="hostPopup">The host popup.</param>
    /// <param name="imageList">The image list.</param>
    public TestListCoveragePopupWindow(ICoveragePopup hostPopup, ImageList imageList)
      : base(hostPopup)
    {
      InitializeComponent();

      Tree.TreeImagesPrimary = imageList;

      EventRouter.SubscribeTo<UiScalingChangedEvent>(
        x =>
          {
            // Forces the next header width measurement to create a fresh Graphics at the new
            // scale.
            _graphics = null;
          },
        EventSubscriptionThread.ExecuteOnUIThreadFastAsync);
    }

    /// <summary>
    /// Sorts the tree rows.
    /// </summary>
    private void sortTreeRows()
    {
      // With no user sort column, tests that ran and failed come first, because OrderByDescending
      // puts true before false. Ties are broken by display name, so a failed "B" precedes a
      // passing "A".
      if (Tree.DataSortOrder.Count == 0)
      {
        _treeRows = _treeRows.Cast<CoveragePopupTest>().OrderByDescending(x => x.Test.HasRun && x.Test.IsFail).ThenBy(x => x.Test.DisplayName).Cast<TreeGridRow>().ToList();
        return;
      }

      // A user-chosen column sort replaces the failure-first order entirely.
      _treeRows = TreeGridRow.SortRows(_treeRows, Tree.DataSortOrder).ToList();
    }

    /// <summary>
    /// Binds to a coverage marker.
    /// </summary>
    /// <param name="marker">The marker.</param>
    /// <param name="parentWindow">The parent window.</param>
    /// <param name="position">The position.</param>
    /// <param name="documentLine">The document line.</param>
    public void BindToMarker(CoverageMarker marker, IntPtr parentWindow, Point position, SelectedDocumentLine documentLine)
    {
      _documentLine = documentLine;
      _position = position;
      _parentWindow = parentWindow;
      _marker = marker;

      // Rows must be sorted before BindToRows, and the header text set before setWindowSize,
      // because the window width measures that text.
      var relevantTestsWithExecutionTime = marker.GetRelevantTests();
      _treeRows = relevantTestsWithExecutionTime.Select(t => new CoveragePopupTest(t)).ToList<TreeGridRow>();
      this.sortTreeRows();
      Tree.BindToRows(new TreeGridRowCollection(_treeRows), typeof(CoveragePopupTest));

      var treeLayoutData = ServiceLocator.Get<ClientSettings>().TestListTreeLayout.Get<TreeGridLayoutData>();
      if (treeLayoutData != null)
        Tree.SetTreeLayoutData(treeLayoutData);

      // Nothing is selected, but the first row gets focus so Enter runs its default action. With
      // no tests, FocusedRow is null and Enter does nothing.
      Tree.SetSelection(new CoveragePopupTest[0]);
      Tree.FocusedRow = _treeRows.FirstOrDefault();
      Tree.ScrollToTop();
      Tree.Focus();

      var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
      var foregroundColor = colorCoordinator.CurrentForegroundColor;
      var backgroundColor = colorCoordinator.CurrentBackgroundColor;
      Tree.SetColors(foregroundColor, backgroundColor);
      HeaderLabel.ForeColor = Color.FromArgb(foregroundColor.ToArgb());
      BackColor = Color.FromArgb(backgroundColor.ToArgb());

      _relevantTestsCount = relevantTestsWithExecutionTime.Count;

      HeaderLabel.Text = string.Format(
        "{2} test{3} {0} line {1}",
        marker.EnteringTests.Any() ? "starting on" : "covering",
        marker.LineNumber,
        _relevantTestsCount,
        (_relevantTestsCount != 1) ? "s" : "");
      this.setWindowSize(_relevantTestsCount, _parentWindow, _position);
      Tree.ShrinkLargestColumnForBestFit();
    }

    /// <summary>
    /// Sets the size of the window.
    /// </summary>
    /// <param name="rowCount">The row count.</param>
    /// <param name="parentWindow">The parent window.</param>
    /// <param name="position">The position.</param>
    private void setWindowSize(int rowCount, IntPtr parentWindow, Point position)
    {
      var systemScale = ServiceLocator.Get<IUIScaling>().GetSystemScale();
      var idealScale = this.UiScaling.GetScalingFactor(this);

      // The font is scaled by ideal/system so it is not scaled twice. With ideal 1.5 and system
      // 1.25, the font is 8.25 * 1.2 = 9.9 and the header is 23 * 1.5 = 34 px high.
      var scale = idealScale / systemScale;

      HeaderLabel.Font = new Font(HeaderLabel.Font.FontFamily, 8.25f * (float)scale, HeaderLabel.Font.Style);
      HeaderLabel.Height = (int)(23 * idealScale);

      TestListPanel.Top = HeaderLabel.Height;
      // Uses the Height from before it is recomputed below; the panel's anchoring then follows the
      // new window height.
      TestListPanel.Height = Height - TestListPanel.Top;

      int rowHeight = Tree.LineHeight;
      // One extra row covers the column header, capped at 12 rows in total. With 18 px rows, 3
      // tests give 72 px, and 20 tests give 216 px, plus the header and 2 px.
      Height = Math.Min(rowHeight * (rowCount + 1), rowHeight * 12) + HeaderLabel.Height + 2;

      // Adds 80 px to the columns' width. The window width is the larger of this and the header
      // text width, passed through CalculateWidth with the parent window and position.
      int reqestedWidth = Tree.CalculateAndApplyWidthRequiredForColumns() + 80;
      int headerLabelWidth = (int)Graphics.MeasureString(HeaderLabel.Text, HeaderLabel.Font).Width;

      Width = CalculateWidth(parentWindow, position, Math.Max(reqestedWidth, headerLabelWidth));

      Tree.Left = 1;
      Tree.Top = 0;
      Tree.Width = Tree.Parent.Width;
      Tree.Height = Tree.Parent.Height;
    }

    /// <summary>
    /// Handles the DoubleClick event of the Tree control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    private void Tree_DoubleClick(object sender, EventArgs e)
    {
      doWithExceptionHandling(executeDefaultAction);
    }

    /// <summary>
    /// Processes a command key.
    /// </summary>
    /// <param name="msg">A <see cref="T:System.Windows.Forms.Message" />, passed by reference, that represents the Win32 message to process.</param>
    /// <param name="keyData">One of the <see cref="T:System.Windows.Forms.Keys" /> values that represents the key to process.</param>
    /// <returns>
    /// true if the character was processed by the control; otherwise, false.
    /// </returns>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      // Shift+F10 opens the context menu from the keyboard. Returning true stops the key from
      // being processed further.
      if (keyData == (Keys.Shift | Keys.F10))
      {
        ErrorHandler.DoWithErrorHandling(OpenContextWindow);
        return true;
      }

      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Opens the context window.
    /// </summary>
    private void OpenContextWindow()
    {
      // The menu context carries the document line, the selected tests and this window's top-left
      // screen point.
      ContextMenuHelper.OpenContextMenu(
        new CommandContext()
          .WithObject(_documentLine)
          .WithObjects(GetSelectedTests())
          .WithObject(PointToScreen(new Point(0, 0)))
          .WithAdjective("selected"), UiScaling.GetScalingFactor(this));
    }

    /// <summary>
    /// Handles the KeyPress event of the Tree control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="KeyPressEventArgs"/> instance containing the event data.</param>
    private void Tree_KeyPress(object sender, KeyPressEventArgs e)
    {
      doWithExceptionHandling(
        () =>
          {
            // Enter and Escape are checked independently. Escape (27) only closes the popup.
            if (e.KeyChar == '\r')
              executeDefaultAction();

            if (e.KeyChar == (char)27)
              _hostPopup.ClosePopup();
          });
    }

    /// <summary>
    /// Handles the MouseUp event of the Tree control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
    private void Tree_MouseUp(object sender, MouseEventArgs e)
    {
      ErrorHandler.DoWithErrorHandling(
        () =>
          {
            if (e.Button == MouseButtons.Right)
              OpenContextWindow();
          });
    }

    /// <summary>
    /// Gets the selected tests.
    /// </summary>
    /// <returns>Array of selected tests.</returns>
    private SimplifiedTest[] GetSelectedTests()
    {
      // Assumes every row is a CoveragePopupTest, as only those are bound.
      return Tree.GetSelection().Cast<CoveragePopupTest>().Select(t => t.Test).ToArray();
    }

    /// <summary>
    /// Executes the default action.
    /// </summary>
    private void executeDefaultAction()
    {
      // The default command runs before the popup closes. It does nothing when no row has focus.
      if (Tree.FocusedRow != null)
      {
        var item = (CoveragePopupTest)Tree.FocusedRow;
        var commandContext = new CommandContext().WithObject(item.Test).WithAdjective("selected");
        ServiceLocator.Get<IContextualCommandController>().ExecuteDefaultCommand(commandContext);
        _hostPopup.ClosePopup();
      }
    }

    /// <summary>
    /// Handles the Closed event of the ContextMenu control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="ToolStripDropDownClosedEventArgs"/> instance containing the event data.</param>
    private void ContextMenu_Closed(object sender, ToolStripDropDownClosedEventArgs e)
    {
      this.closeContextMenu(e);
    }

    /// <summary>
    /// Handles the SortOrderChanged event of the Tree control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    private void Tree_SortOrderChanged(object sender, EventArgs e)
    {
      ErrorHandler.DoWithErrorHandling(
        () =>
          {
            // Re-binds so the tree shows the new order. An empty sort order restores
            // failure-first.
            this.sortTreeRows();
            Tree.BindToRows(new TreeGridRowCollection(_treeRows), typeof(CoveragePopupTest));
          });
    }

    /// <summary>
    /// Handles the Deactivate event of the CoveragePopupWindow control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    private void CoveragePopupWindow_Deactivate(object sender, EventArgs e)
    {
      doWithExceptionHandling(
        () =>
          {
            // Instead of closing, the window re-activates itself through the UI action queue
            // rather than inside this Deactivate handler.
            if (CloseOnDeactivate)
            {
              _hostPopup.ClosePopup();
            }
            else
            {
              QueuedActionHandler.QueueUIAction(
                () =>
                  {
                    this.Activate();
                    this.BringToFront();
                  });
            }
          });
    }

    /// <summary>
    /// Handles the LayoutUpdated event of the Tree control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    private void Tree_LayoutUpdated(object sender, EventArgs e)
    {
      ErrorHandler.DoWithErrorHandling(
        () =>
          {
            // Saves the column layout on every change. BindToMarker reads it back, so the layout
            // carries over to the next popup.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().TestListTreeLayout, new SnapshotSettingsTarget(false)), Tree.GetTreeLayoutData());
          });
    }

    /// <summary>
    /// Handles the RequiresResize event of the Tree control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    private void Tree_RequiresResize(object sender, EventArgs e)
    {
      // Reuses the count, parent and position stored by the last BindToMarker.
      this.setWindowSize(_relevantTestsCount, _parentWindow, _position);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
      ComponentResourceManager resources = new ComponentResourceManager(typeof(TestListCoveragePopupWindow));
      this.TestListPanel = new System.Windows.Forms.Panel();
      this.Tree = new nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid();
      this.HeaderLabel = new System.Windows.Forms.Label();
      this.TestListPanel.SuspendLayout();
      this.SuspendLayout();
      //
      // TestListPanel
      //
      this.TestListPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.TestListPanel.BorderStyle = BorderStyle.FixedSingle;
      this.TestListPanel.Controls.Add(this.Tree);
      this.TestListPanel.Location = new Point(0, 22);
      this.TestListPanel.Name = "TestListPanel";
      this.TestListPanel.Size = new Size(753, 136);
      this.TestListPanel.TabIndex = 5;
      //
      // Tree
      //
      this.Tree.AllowColumnActions = true;
      this.Tree.AllowDrop = true;
      this.Tree.BackColor = Color.FromArgb(255, 255, 255);
      this.Tree.DrawCellBorder = true;
      this.Tree.DrawHighlightedSelectedRow = true;
      this.Tree.Location = new Point(1, 0);
      this.Tree.Name = "Tree";
      this.Tree.ShowColumnHeaders = true;
      this.Tree.Size = new Size(751, 135);
      this.Tree.TabIndex = 1;
      this.Tree.Text = "treeGrid1";
      this.Tree.TreeImagesPrimary = null;
      this.Tree.TreeImagesSecondary = null;
      this.Tree.RequiresResize += new RequiresResizeHandler(this.Tree_RequiresResize);
      this.Tree.LayoutUpdated += new System.EventHandler(this.Tree_LayoutUpdated);
      this.Tree.SortOrderChanged += Tree_SortOrderChanged;
      this.Tree.DoubleClick += new System.EventHandler(this.Tree_DoubleClick);
      this.Tree.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Tree_KeyPress);
      this.Tree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Tree_MouseUp);
      //
      // HeaderLabel
      //
      this.HeaderLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.HeaderLabel.BackColor = Color.Transparent;
      this.HeaderLabel.BorderStyle = BorderStyle.FixedSingle;
      this.HeaderLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
      this.HeaderLabel.Location = new Point(0, 0);
      this.HeaderLabel.Margin = new Padding(2, 0, 2, 0);
      this.HeaderLabel.Name = "HeaderLabel";
      this.HeaderLabel.Padding = new Padding(3, 3, 0, 2);
      this.HeaderLabel.Size = new Size(753, 23);
      this.HeaderLabel.TabIndex = 4;
      this.HeaderLabel.Text = "Test List Popup";
      //
      // TestListCoveragePopupWindow
      //
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.BackColor = Color.White;
      this.ClientSize = new Size(753, 158);
      this.Controls.Add(this.TestListPanel);
      this.Controls.Add(this.HeaderLabel);
      this.FormBorderStyle = FormBorderStyle.None;
      this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
      this.Name = "TestListCoveragePopupWindow";
      this.ShowInTaskbar = false;
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "NCrunch Popup";
      this.Deactivate += new System.EventHandler(this.CoveragePopupWindow_Deactivate);
      this.TestListPanel.ResumeLayout(false);
      this.ResumeLayout(false);
    }

    #endregion

    private IContainer components;
    private ToolStripMenuItem DummyItem;
    private nCrunch.VSAddIn.UI.TreeGridControl.TreeGrid Tree;
    private Label HeaderLabel;
    private Panel TestListPanel;
  }
}

/*
 * Hosts a custom-painted tree grid control that shows bound TreeGridRow data in columns, with a
 * header row, a vertical scrollbar, keyboard and mouse navigation, drag operations and a persisted
 * column layout. Every change to rows, columns, size, scroll position or colours goes through
 * RecalculateVisuals, which rebuilds _paintableObjects as a flat list of header, sizer, divider
 * and cell objects for the visible page only. Painting and hit testing then just walk that list in
 * order. BindToRows must be called before most other members, because they read _treeRows and
 * _treeBinding. Expansion choices are stored by row Id in _cachedExpansionStates so they survive a
 * rebind to a fresh row collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public partial class TreeGrid : Control
    {
        #region Fields

        /// <summary>
        /// Height in pixels of one row and of the header strip; the constructor scales it once by
        /// the DPI factor, so at 144 DPI the default 20 becomes 30.
        /// </summary>
        public int LineHeight = 20;

        private TreeGridBinding _treeBinding;

        /// <summary>
        /// Flat list of everything drawn on the current page, in the order it was added: column
        /// headers and sizers first, then rows. Paint order and hit-test priority both follow this
        /// order.
        /// </summary>
        private readonly IList<PaintableObject> _paintableObjects = new List<PaintableObject>();

        /// <summary>
        /// Expansion state the user chose, keyed by row Id rather than row instance, so it can be
        /// reapplied after BindToRows supplies new row objects.
        /// </summary>
        private readonly IDictionary<string, bool> _cachedExpansionStates = new Dictionary<string, bool>();

        private Palette _palette;

        /// <summary>
        /// Index into _treeRows.ExpandedRows of the first row painted below the header; it may
        /// become -1 when there are no expanded rows, in which case nothing is drawn.
        /// </summary>
        private int _topRow;

        private readonly VScrollBar _scrollballVertical;

        private TreeGridRowCollection _treeRows;

        private IDragOperation _dragDropOperation;

        private ClickType _clickType;

        /// <summary>
        /// Cursor position and click type captured at mouse-down, so a drag released within 2
        /// pixels can be replayed as an ordinary click.
        /// </summary>
        private Point _clickPoint;

        private TreeGridRow _focusedRow;

        private IList<PaintableColumnSizer> _columnSizers;

        private readonly ContextMenu _columnSelectContextMenu;

        private readonly ToolTip _toolTip;

        private string _currentToolTipText;

        private Graphics _graphics;

        private string _placeHolderContent;

        private string _placeHolderLinkText;

        private string _placeHolderLink;

        private Control _jellybeanControl;

        /// <summary>
        /// Id of the most recently focused row, kept even after FocusedRow becomes null, so
        /// BindToRows can restore focus once the row reappears.
        /// </summary>
        private string _lastKnownFocusedRow;

        private double _dpiScalingFactor;

        private int _headerWidth;

        /// <summary>
        /// Keys into the Control.Events handler list for the custom events declared near the end of
        /// the class.
        /// </summary>
        private static readonly object EventSecondaryStateImageClick = new object();

        private static readonly object EventFocusedTreeIndexChanged = new object();

        private static readonly object EventLayoutUpdated = new object();

        private static readonly object EventSortOrderChanged = new object();

        #endregion

        public TreeGrid()
        {
            // Double buffering avoids flicker, since every paint redraws all paintable objects.
            DoubleBuffered = true;
            AllowDrop = true;
            AllowColumnActions = true;
            ShowColumnHeaders = true;
            SelectedRows = new HashSet<TreeGridRow>();
            DataSortOrder = new List<DataSortDirective>();

            _palette = new Palette(LightweightColor.Colors.Black, LightweightColor.Colors.White);
            BackColor = _palette.BackgroundColor;
            _columnSelectContextMenu = new ContextMenu();

            // The scrollbar starts hidden; RecalculateScrollbarVisibility shows it only when the
            // rows exceed one page.
            _scrollballVertical = new VScrollBar();
            _scrollballVertical.ValueChanged += ScrollballVertical_ValueChanged;
            _scrollballVertical.Visible = false;
            Controls.Add(_scrollballVertical);
            _toolTip = new ToolTip();
            OnDpiChanged();
        }

        /// <summary>
        /// Derives the scaling factor from horizontal DPI relative to 96, then scales LineHeight by
        /// it; 120 DPI gives 1.25 and a 25-pixel line.
        /// </summary>
        private void OnDpiChanged()
        {
            using (var graphics = CreateGraphics())
                OnDpiChanged((double) graphics.DpiX/96);
            LineHeight = (int) (LineHeight*ScalingFactor);
        }

        /// <summary>
        /// The jellybean control is kept as a child through RecalculateVisuals' control rebuild,
        /// and while it is visible DoPaint draws nothing.
        /// </summary>
        public void SetJellybeanControl(Control jellybean)
        {
            _jellybeanControl = jellybean;
            Controls.Add(jellybean);
        }

        public TreeGridRowCollection Rows => _treeRows;

        public double ScalingFactor => _dpiScalingFactor;

        private void OnDpiChanged(double dpiScalingFactor)
        {
            _dpiScalingFactor = dpiScalingFactor;
        }

        public ImageList TreeImagesPrimary { get; set; }
        public ImageList TreeImagesSecondary { get; set; }

        public bool AllowColumnActions { get; set; }
        public bool ShowColumnHeaders { get; set; }

        /// <summary>
        /// Lazily creates one Graphics for the window handle and reuses it, so the first access
        /// forces the handle to exist.
        /// </summary>
        public Graphics Graphics
        {
            get
            {
                if (_graphics == null)
                    _graphics = Graphics.FromHwnd(Handle);
                return _graphics;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ColumnHeaderSize
        {
            get
            {
                if (!ShowColumnHeaders)
                    return 0;
                return LineHeight;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Palette Palette => _palette;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<DataSortDirective> DataSortOrder { get; set; }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<TreeGridColumn> Columns => _treeBinding?.Columns;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<PaintableColumnSizer> ColumnSizers => _columnSizers;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int HeaderWidth => _headerWidth;

        private void SetHeaderWidth(int value)
        {
            _headerWidth = value;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TreeGridRow FocusedRow
        {
            get { return _focusedRow; }
            // The incoming row is swapped for the instance with the same Id in the current
            // collection, so an unknown row clears focus. FocusedRowChanged fires only when the Id
            // actually changes, not when the same row is merely replaced by a fresh instance.
            set
            {
                if (value != null)
                    value = _treeRows.GetRowById(value.Id);
                if (!ReferenceEquals(_focusedRow, value))
                {
                    var currentRow = _focusedRow;
                    _focusedRow = value;
                    if (value != null)
                        _lastKnownFocusedRow = value.Id;
                    if (currentRow == null || _focusedRow == null || currentRow.Id != _focusedRow.Id)
                        ((EventHandler) Events[EventFocusedTreeIndexChanged])?.DynamicInvoke(this, null);
                }
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public HashSet<TreeGridRow> SelectedRows { get; set; }

        /// <summary>
        /// With nothing selected, the focused row alone counts as the selection; with neither, the
        /// result is empty.
        /// </summary>
        public TreeGridRow[] GetSelection()
        {
            if (!SelectedRows.Any())
                if (FocusedRow != null)
                    return new[] { FocusedRow };
            return SelectedRows.ToArray();
        }

        public void SetPlaceholderText(string placeHolderContentText, string placeHolderLinkText, string placeHolderLinkAddress)
        {
            _placeHolderLink = placeHolderLinkAddress;
            _placeHolderLinkText = placeHolderLinkText;
            _placeHolderContent = placeHolderContentText;
        }

        /// <summary>
        /// Replaces the selection, expands ancestors so every selected row is reachable, and
        /// focuses and scrolls to the first row given; an empty list clears focus.
        /// </summary>
        public void SetSelection(IList<TreeGridRow> newSelection)
        {
            SelectedRows = new HashSet<TreeGridRow>(newSelection);

            if (newSelection.Any())
            {
                foreach (var selectedRow in newSelection)
                    ExpandParents(selectedRow);

                SetFocusedRow(newSelection[0]);
            }
            else
            {
                FocusedRow = null;
            }

            RecalculateVisuals();
            Invalidate();
        }

        /// <summary>
        /// Walks visible rows in display order and toggles selecting at whichever endpoint comes
        /// first, so the range is inclusive regardless of argument order. For rows A B C D with
        /// start D and end B, selection turns on at B, adds C, and stops after D. Existing
        /// selections are kept.
        /// </summary>
        public void SelectRange(TreeGridRow rangeStart, TreeGridRow rangeEnd)
        {
            TreeGridRow current = null;

            if (rangeStart == rangeEnd)
            {
                SelectedRows.Add(rangeStart);
                return;
            }

            var selecting = false;
            foreach (var row in _treeRows.ExpandedRows)
            {
                current = row;
                if (selecting)
                    SelectedRows.Add(current);
                if (current == rangeStart || current == rangeEnd)
                {
                    selecting = !selecting;
                    SelectedRows.Add(current);
                    if (!selecting)
                        return;
                }
            }
        }

        /// <summary>
        /// Ignores changes while hidden; RecalculateScrollbarVisibility resets Value to 0 only
        /// after hiding the bar. The value is clamped to the last row index, which is -1 when there
        /// are no rows.
        /// </summary>
        private void ScrollballVertical_ValueChanged(object sender, EventArgs e)
        {
            if (!_scrollballVertical.Visible)
                return;
            _topRow = _scrollballVertical.Value;
            if (_topRow >= _treeRows.ExpandedRows.Count)
                _topRow = _treeRows.ExpandedRows.Count - 1;
            RecalculateVisuals();
            Invalidate();
            ScrollBarChanged?.Invoke(this, new ScrollBarMovedEventArgs(_scrollballVertical.Value, _scrollballVertical.Maximum));
        }

        /// <summary>
        /// Skips drawing while the jellybean control is shown. Paintable objects are drawn in list
        /// order, and any active drag operation draws on top at the current cursor position.
        /// </summary>
        public void DoPaint(Graphics graphics)
        {
            using (new PerformanceCriticalSection("DoPaint(Graphics graphics)", 100))
            {
                if (_jellybeanControl != null && _jellybeanControl.Visible)
                    return;

                foreach (var obj in _paintableObjects)
                    obj.Paint(graphics, _palette);

                if (_dragDropOperation != null)
                {
                    var mouse = PointToClient(Cursor.Position);
                    _dragDropOperation.PaintOperationOnTreeGrid(this, graphics,_palette, mouse.X, mouse.Y);
                }
            }
        }

        #region Overrides

        protected override void OnPaint(PaintEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => DoPaint(e.Graphics));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ErrorHandler.DoWithErrorHandling(() => DoMouseMove(e));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ErrorHandler.DoWithErrorHandling(() => DoMouseWheel(e));
        }

        /// <summary>
        /// Extracts bits 16 to 23 of LParam, which ProcessCmdKey uses to pick a navigation action.
        /// </summary>
        private int MouseButtonPressedByMessage(Message msg)
        {
            return ((int)msg.LParam >> 16) & 0xff;
        }
        
        /// <summary>
        /// For message 0x0100 the extracted code selects one action: one row up or down, a page up
        /// or down, expand or collapse the focused row, jump to the first row (negative of the
        /// current index), or jump past the end, where clamping lands on the last row. Other codes
        /// fall through to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (msg.Msg == 0x0100)
            {
                switch (MouseButtonPressedByMessage(msg))
                {
                    case 0x48:
                        RowNavigateToIndex(-1);
                        return true;
                    case 0x50:
                        RowNavigateToIndex(1);
                        return true;
                    case 0x49:
                        RowNavigateToIndex(-ComputePageHeight());
                        return true;
                    case 0x51:
                        RowNavigateToIndex(ComputePageHeight());
                        return true;
                    case 0x4D:
                        if (FocusedRow != null)
                            RowExpand(FocusedRow, true, true);
                        return true;
                    case 0x4B:
                        if (FocusedRow != null)
                            RowExpand(FocusedRow, false, true);
                        return true;
                    case 0x47:
                        RowNavigateToIndex(-_treeRows.ExpandedRows.IndexOf(FocusedRow));
                        return true;
                    case 0x4f:
                        RowNavigateToIndex(_treeRows.ExpandedRows.Count);
                        return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Moves focus by an offset clamped into the visible rows, extending the selection when
        /// Shift alone is held. If the scrollbar is shown, it then scrolls so the new row is within
        /// Value to Value+page-2. For example, with Value 10 and a page of 20, row 29 scrolls to
        /// Value 10 (29-20+1), bounded by Maximum-page+1, the highest value a WinForms scrollbar
        /// reaches.
        /// </summary>
        private void RowNavigateToIndex(int offset)
        {
            if (_focusedRow == null)
                return;
            var currentIndex = _treeRows.ExpandedRows.IndexOf(_focusedRow);
            var newIndex = currentIndex + offset;
            if (newIndex >= _treeRows.ExpandedRows.Count)
                newIndex = _treeRows.ExpandedRows.Count - 1;
            else if (newIndex < 0)
                newIndex = 0;
            // The clamped offset is used for scrolling so that, for example, a page-down from
            // index 45 of 50 rows moves by 4, not by the full page.
            var correctedOffset = newIndex - currentIndex;
            currentIndex = newIndex;
            var newFocus = _treeRows.ExpandedRows[currentIndex];
            if (newFocus == _focusedRow)
                return;
            if (Control.ModifierKeys == Keys.Shift)
                SelectRange(_focusedRow, newFocus);
            FocusedRow = newFocus;
            Invalidate();
            if (_scrollballVertical.Visible)
            {
                var lastVisibleRow = _scrollballVertical.Value + ComputePageHeight() - 2;
                if (currentIndex < _scrollballVertical.Value)
                    _scrollballVertical.Value = Math.Max(0, _scrollballVertical.Value + correctedOffset);
                else if (currentIndex > lastVisibleRow)
                    _scrollballVertical.Value = Math.Min(_scrollballVertical.Maximum - ComputePageHeight() + 1, _scrollballVertical.Value + correctedOffset);
                // A second pass corrects cases where scrolling by the offset still leaves the row
                // off screen, for example after jumping to the first row.
                if (currentIndex < _scrollballVertical.Value)
                    _scrollballVertical.Value = currentIndex;
                else if (currentIndex > lastVisibleRow)
                    _scrollballVertical.Value = Math.Min(_scrollballVertical.Maximum - ComputePageHeight() + 1, currentIndex - ComputePageHeight() + 1);
            }
        }
        
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ErrorHandler.DoWithErrorHandling(DoResize);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            ErrorHandler.DoWithErrorHandling(() => DoMouseUp(e));
        }

        /// <summary>
        /// Offers the click to each object under the cursor in list order and stops at the first
        /// one that reports it handled the click.
        /// </summary>
        private void ProcessClickType(int mouseX, int mouseY, ClickType clickType)
        {
            foreach (PaintableObject obj in _paintableObjects)
            {
                if (!obj.ContainsPosition(mouseX, mouseY) || !obj.Click(mouseX, mouseY, clickType))
                    continue;
                break;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            ErrorHandler.DoWithErrorHandling(() => DoMouseDown(e));
        }

        /// <summary>
        /// Right clicks are dispatched at once. Otherwise each object under the cursor is asked to
        /// begin a drag; the last press point and click type are recorded either way. If no object
        /// starts a drag, the press is flagged for handling on mouse-up.
        /// </summary>
        private void DoMouseDown(MouseEventArgs e)
        {
            _clickPendingForMouseUp = false;
            if (e.Button == MouseButtons.Right)
            {
                ProcessClickType(e.X, e.Y, ClickTypeFromMouseEvent(e));
                return;
            }
            foreach (var obj in _paintableObjects)
            {
                if (!obj.ContainsPosition(e.X, e.Y))
                    continue;
                _dragDropOperation = obj.BeginDrag(e.X, e.Y);
                _clickPoint = PointToClient(Cursor.Position);
                _clickType = ClickTypeFromMouseEvent(e);
                if (_dragDropOperation == null)
                    continue;
                // The press goes to the object that starts the drag; a sizer detects double clicks
                // from it and aborts the drag.
                obj.Click(e.X, e.Y, ClickType.OnDown);
                if (_dragDropOperation == null)
                    return;
                // DoDragDrop runs the modal drag loop and returns only when the drag ends, after
                // OnQueryContinueDrag and OnDragDrop have run.
                DoDragDrop(_dragDropOperation, DragDropEffects.Move);
                Focus();
                return;
            }
            // No drag started, so the click is dispatched when the button is released.
            _clickPendingForMouseUp = true;
            Focus();
        }

        /// <summary>
        /// Clearing the operation makes DoMouseDown skip DoDragDrop and makes later drag events
        /// treat the drop as rejected.
        /// </summary>
        public void AbortDragDrop()
        {
            _dragDropOperation = null;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => DoDragOver(e));
        }

        /// <summary>
        /// Repaints on every move so the drag overlay follows the cursor. The drop target is the
        /// first paintable object under the cursor and may be null over empty space.
        /// </summary>
        private void DoDragOver(DragEventArgs e)
        {
            if (_dragDropOperation == null)
                return;
            var mouse = PointToClient(Cursor.Position);
            Invalidate();
            var target = _paintableObjects.FirstOrDefault(o => o.ContainsPosition(mouse.X, mouse.Y));
            if (_dragDropOperation.CanDrop(this, target, mouse.X, mouse.Y))
            {
                e.Effect = DragDropEffects.Move;
                return;
            }
            e.Effect = DragDropEffects.None;
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => DoDoubleClick(e));
        }

        /// <summary>
        /// The base double-click runs inside the error wrapper, then only the first paintable
        /// object under the cursor receives the double click.
        /// </summary>
        private void DoDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            var mouse = PointToClient(Cursor.Position);
            foreach (var obj in _paintableObjects)
            {
                if (obj.ContainsPosition(mouse.X, mouse.Y))
                {
                    obj.DoubleClick();
                    return;
                }
            }
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => DoDragDrop(e));
        }

        /// <summary>
        /// A rejected or cleared drop only repaints. A completed drop is applied at the cursor,
        /// then column widths and visuals are rebuilt from the binding.
        /// </summary>
        private void DoDragDrop(DragEventArgs e)
        {
            if (e.Effect == DragDropEffects.None || _dragDropOperation == null)
            {
                _dragDropOperation = null;
                Invalidate();
                return;
            }
            var mouse = PointToClient(Cursor.Position);
            _dragDropOperation.Drop(this, mouse.X, mouse.Y);
            _dragDropOperation = null;
            RecalculateRelativeColumnSizes();
            RecalculateVisuals();
            Invalidate();
        }

        protected override void OnQueryContinueDrag(QueryContinueDragEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => DoQueryContinueDrag(e));
        }

        /// <summary>
        /// On release, a cursor still within 2 pixels of the press point counts as a click. The
        /// drag is cancelled and the click type recorded at mouse-down is dispatched instead.
        /// </summary>
        private void DoQueryContinueDrag(QueryContinueDragEventArgs e)
        {
            base.OnQueryContinueDrag(e);
            if (e.Action != DragAction.Drop)
                return;
            var mouse = PointToClient(Cursor.Position);
            if (IsClickOnRow(mouse.X, mouse.Y, _clickPoint.X, _clickPoint.Y))
            {
                _dragDropOperation = null;
                Invalidate();
                ProcessClickType(mouse.X, mouse.Y, _clickType);
            }
        }

        #endregion

        /// <summary>
        /// Both axes must differ by less than 2 pixels; a move of exactly 2 in either direction
        /// counts as a drag.
        /// </summary>
        private bool IsClickOnRow(int currentX, int currentY, int startX, int startY)
        {
            if (Math.Abs(currentX - startX) >= 2)
                return false;
            return Math.Abs(currentY - startY) < 2;
        }

        /// <summary>
        /// Modifiers are compared for equality, so Ctrl+Shift together yields LeftClick.
        /// </summary>
        private ClickType ClickTypeFromMouseEvent(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                return ClickType.RightClick;
            if (Control.ModifierKeys == Keys.Control)
                return ClickType.ControlClick;
            if (Control.ModifierKeys == Keys.Shift)
                return ClickType.ShiftClick;
            return ClickType.LeftClick;
        }

        /// <summary>
        /// Rebuilds the page's paintable objects from scratch, so it must run after any change to
        /// rows, columns, palette or scroll position. Without a binding or rows it leaves the old
        /// objects untouched.
        /// </summary>
        private void RecalculateVisuals()
        {
            if (_treeBinding == null || _treeRows == null)
                return;

            _paintableObjects.Clear();
            if (_topRow < 0)
                return;

            using (new PerformanceCriticalSection("PopulatePaintableObjectsForColumnHeaders"))
                if (ShowColumnHeaders)
                    PopulatePaintableObjectsForColumnHeaders();
            // More than one child means extra controls such as placeholder labels exist. Children
            // are rebuilt to just the scrollbar, the jellybean control and the remounted inline
            // editors, so placeholders don't accumulate.
            if (Controls.Count > 1)
            {
                Controls.Clear();
                Controls.Add(_scrollballVertical);
                if (_jellybeanControl != null)
                    Controls.Add(_jellybeanControl);
                RemountInlineEditorControls();
            }
            // The placeholder replaces row painting only when there are no visible rows and
            // content text has been set; headers are still painted.
            if (_treeRows.ExpandedRows.Count == 0 && _placeHolderContent != null)
            {
                RenderPlaceholder();
                return;
            }
            using (new PerformanceCriticalSection("PopulatePaintableObjectsForPage"))
                PopulatePaintableObjectsForPage();
        }

        /// <summary>
        /// Adds a text label and a link label on the same line just below the header. The link's
        /// left edge is the label's width after AutoSize has measured the text.
        /// </summary>
        private void RenderPlaceholder()
        {
            var emptyResultsLabel = new Label();
            emptyResultsLabel.Text = _placeHolderContent;
            emptyResultsLabel.AutoSize = true;
            emptyResultsLabel.Top = ColumnHeaderSize + 5;
            emptyResultsLabel.ForeColor = _palette.ForegroundColor;
            emptyResultsLabel.Font = _palette.Font;
            Controls.Add(emptyResultsLabel);
            emptyResultsLabel.Visible = true;
            var learnMoreLinkLabel = new LinkLabel();
            learnMoreLinkLabel.Text = _placeHolderLinkText;
            learnMoreLinkLabel.AutoSize = true;
            learnMoreLinkLabel.Top = ColumnHeaderSize + 5;
            learnMoreLinkLabel.Left = emptyResultsLabel.Width;
            learnMoreLinkLabel.Font = _palette.Font;
            learnMoreLinkLabel.LinkColor = Color.FromArgb(0, 102, 255);
            LinkLabel linkLabel = learnMoreLinkLabel;
            linkLabel.Click += OnLearnMoreClick;
            Controls.Add(linkLabel);
            linkLabel.Visible = true;
        }

        private void OnLearnMoreClick(object sender, EventArgs e)
        {
            Process.Start(_placeHolderLink);
        }

        /// <summary>
        /// Adds one row per LineHeight starting at _topRow, stopping at the last visible row or
        /// once the next row would start at or below the control's bottom edge.
        /// </summary>
        private void PopulatePaintableObjectsForPage()
        {
            var row = _topRow;
            var y = ColumnHeaderSize;
            while (row < _treeRows.ExpandedRows.Count && y < Height)
            {
                var rowData = _treeRows.ExpandedRows[row];
                AddRowToPaintableObjects(rowData, y, rowData.GetNestLevel());
                ++row;
                y += LineHeight;
            }
        }

        /// <summary>
        /// Lays visible columns left to right. The first becomes a PaintableFirstBodyCell that also
        /// receives the row's nesting level, and every later cell is preceded by a 4-pixel divider.
        /// With widths 100 and 50, cells start at x 0 and 104.
        /// </summary>
        private void AddRowToPaintableObjects(TreeGridRow row, int y, int nestLevel)
        {
            var x = 0;
            var isFirstField = true;
            foreach (TreeGridColumn column in _treeBinding.Columns)
            {
                if (column.IsVisible)
                {
                    if (isFirstField)
                    {
                        _paintableObjects.Add(new PaintableFirstBodyCell(new GridContext(this, new Rectangle(x, y, column.Width, LineHeight), row, column, _palette), nestLevel, LeftMargin, DrawExpander));
                        isFirstField = false;
                    }
                    else
                    {
                        var cellDivider = new PaintableCellDivider(new GridContext(this, new Rectangle(x, y, 4, LineHeight), row, column, _palette));
                        _paintableObjects.Add(cellDivider);
                        x += cellDivider.Context.Dimensions.Width;
                        _paintableObjects.Add(CreateBodyCell(new GridContext(this, new Rectangle(x, y, column.Width, LineHeight), row, column, _palette)));
                    }
                    x += column.Width;
                }
            }
        }

        /// <summary>
        /// Mirrors the body layout for the header strip: a 4-pixel sizer sits between each pair of
        /// visible columns and knows both neighbours. _columnSizers is recreated on each call.
        /// </summary>
        private void PopulatePaintableObjectsForColumnHeaders()
        {
            var x = 0;
            TreeGridColumn previousColumn = null;
            _columnSizers = new List<PaintableColumnSizer>();
            foreach (TreeGridColumn column in _treeBinding.Columns)
            {
                if (column.IsVisible)
                {
                    if (previousColumn != null)
                    {
                        var sizer = new PaintableColumnSizer(new GridContext(this, new Rectangle(x, 0, 4, ColumnHeaderSize), null, column, _palette), previousColumn, column);
                        _paintableObjects.Add(sizer);
                        _columnSizers.Add(sizer);
                        x += sizer.Context.Dimensions.Width;
                    }
                    _paintableObjects.Add(new PaintableColumnHeader(new GridContext(this, new Rectangle(x, 0, column.Width, ColumnHeaderSize), null, column, _palette)));
                    x += column.Width;
                    previousColumn = column;
                }
            }
        }

        /// <summary>
        /// A new binding is created only when the row type changes, which discards any column
        /// layout loaded through SetLayoutData.
        /// </summary>
        public void EnsureBindingExists(Type rowType)
        {
            if (_treeBinding == null || rowType != _treeBinding.BoundType)
                _treeBinding = new TreeGridBinding(rowType);
        }

        /// <summary>
        /// Order matters here. Cached expansion is applied before _topRow is clamped because it
        /// changes the visible row count. Focus and selection are re-resolved by Id to the new row
        /// instances, dropping rows that no longer exist. Scrollbar visibility is settled before
        /// column sizing, because the visible scrollbar narrows the usable width.
        /// </summary>
        public void BindToRows(TreeGridRowCollection allExpandedRows, Type rowType)
        {
            using (new PerformanceCriticalSection("BindToRows"))
            {
                EnsureBindingExists(rowType);
                _treeBinding.ApplyDefaultSortOrder(DataSortOrder);
                _treeRows = allExpandedRows;
                if (allExpandedRows.ExpandedRows.Count > 0)
                    using (new PerformanceCriticalSection("ApplyCachedExpansionStates"))
                        ApplyCachedExpansionStates(allExpandedRows);
                if (_topRow >= allExpandedRows.ExpandedRows.Count)
                    _topRow = Math.Max(allExpandedRows.ExpandedRows.Count - 1, 0);
                if (FocusedRow != null)
                    FocusedRow = allExpandedRows.GetRowById(FocusedRow.Id);
                if (FocusedRow == null && _lastKnownFocusedRow != null)
                    FocusedRow = allExpandedRows.GetRowById(_lastKnownFocusedRow);
                using (new PerformanceCriticalSection("SelectedRows"))
                    SelectedRows = SelectedRows.Select(row => allExpandedRows.GetRowById(row.Id)).Where(row => row != null).ToHashSet();
                RecalculateScrollbarVisibility();
                if (!_scrollballVertical.Visible)
                    _topRow = 0;
                RecalculateRelativeColumnSizes();
                using (new PerformanceCriticalSection("RecalculateVisuals"))
                    RecalculateVisuals();
                Invalidate();
            }
        }

        public void RefreshVisuals()
        {
            RecalculateVisuals();
            Invalidate();
        }

        public void ClearExpansionOverrides()
        {
            _cachedExpansionStates.Clear();
        }

        /// <summary>
        /// Iterates over a snapshot because entries for row Ids missing from the new collection are
        /// removed during the loop.
        /// </summary>
        private void ApplyCachedExpansionStates(TreeGridRowCollection rows)
        {
            var removeList = _cachedExpansionStates.ToArray();
            foreach (var pair in removeList)
            {
                var row = rows.GetRowById(pair.Key);
                if (row == null)
                    _cachedExpansionStates.Remove(pair.Key);
                else
                    ApplyCachedExpansionState(row, pair.Value);
            }
        }

        /// <summary>
        /// Menu items are labelled with column titles and matched back by title in
        /// ToggleColumnVisibilityOnClick, so titles need to be unique.
        /// </summary>
        private void PopulateColumnToggleMenu()
        {
            TreeGridColumn column = null;
            _columnSelectContextMenu.MenuItems.Clear();
            foreach (var item in Columns.OrderBy(c => c.Title))
            {
                column = item;
                var menuItem = _columnSelectContextMenu.MenuItems.Add(column.Title);
                menuItem.Checked = column.IsVisible;
                menuItem.Click += ToggleColumnVisibilityOnClick;
            }
        }

        /// <summary>
        /// Refuses to hide the last visible column so the grid always has at least one.
        /// </summary>
        private void ToggleColumnVisibilityOnClick(object sender, EventArgs e)
        {
            var menuItem = (MenuItem)sender;
            var treeGridColumn = Columns.First(c => c.Title == menuItem.Text);
            if (Columns.Count(c => c.IsVisible) == 1 && treeGridColumn.IsVisible)
                return;
            treeGridColumn.IsVisible = !treeGridColumn.IsVisible;
            ((MenuItem)sender).Checked = treeGridColumn.IsVisible;
            RecalculateScrollbarVisibility();
            TriggerLayoutUpdated();
        }

        /// <summary>
        /// A non-cumulative call clears every column's sort order first. Any directive for the same
        /// property object is removed, and unless the order is None the new one is appended at the
        /// end. Only directives and column state change here; rows aren't reordered, and
        /// SortOrderChanged is raised.
        /// </summary>
        public void AdjustSortOrder(TreeGridColumn columnToSort, bool cumulative, SortOrder sortOrder)
        {
            if (!cumulative)
                ClearExistingSortOrder();
            foreach (var directive in DataSortOrder.ToArray())
            {
                if (ReferenceEquals(directive.Property, columnToSort.Property))
                    DataSortOrder.Remove(directive);
            }
            if (sortOrder != SortOrder.None)
                DataSortOrder.Add(new DataSortDirective(columnToSort.Property, sortOrder));
            columnToSort.SortOrder = sortOrder;
            ((EventHandler) Events[EventSortOrderChanged])?.DynamicInvoke(this, null);
            Invalidate();
        }

        private void ClearExistingSortOrder()
        {
            foreach (var column in Columns)
                column.SortOrder = SortOrder.None;
            DataSortOrder = new List<DataSortDirective>();
        }

        public void OpenColumnToggleMenu()
        {
            PopulateColumnToggleMenu();
            _columnSelectContextMenu.Show(this, PointToClient(Cursor.Position));
        }

        public void ToggleRowExpansion(TreeGridRow row)
        {
            RowExpand(row, !row.IsExpanded, true);
        }

        /// <summary>
        /// Records the user's choice by Id before applying it. Passing recalculate as false lets
        /// bulk callers defer the costly scrollbar, sizing and visual rebuild to one pass.
        /// </summary>
        private void RowExpand(TreeGridRow row, bool value, bool recalculate)
        {
            if (row.IsExpanded == value)
                return;
            _cachedExpansionStates[row.Id] = value;
            ApplyCachedExpansionState(row, value);
            if (!recalculate)
                return;
            RecalculateScrollbarVisibility();
            RecalculateRelativeColumnSizes();
            RecalculateVisuals();
            Invalidate();
            RequiresResize?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the row's flag and the collection's list of visible rows in step; an unchanged
        /// state does nothing.
        /// </summary>
        private void ApplyCachedExpansionState(TreeGridRow row, bool value)
        {
            if (row.IsExpanded == value)
                return;
            row.IsExpanded = value;
            if (row.IsExpanded)
                _treeRows.ExpandRow(row);
            else
                _treeRows.CollapseRow(row);
        }

        /// <summary>
        /// Shown only when rows exceed a positive page. Maximum is the last row index and
        /// LargeChange the page, so the reachable Value range is 0 to count-page; 50 rows with a
        /// page of 20 give 0 to 30.
        /// </summary>
        private void RecalculateScrollbarVisibility()
        {
            var pageHeight = ComputePageHeight();
            if (pageHeight < _treeRows.ExpandedRows.Count && pageHeight > 0)
            {
                _scrollballVertical.Visible = true;
                _scrollballVertical.Maximum = _treeRows.ExpandedRows.Count - 1;
                _scrollballVertical.SmallChange = 1;
                _scrollballVertical.LargeChange = pageHeight;
            }
            else
            {
                _scrollballVertical.Visible = false;
                _topRow = 0;
                _scrollballVertical.Value = 0;
            }
        }

        /// <summary>
        /// Whole rows that fit below the header; a height of 430 with a 20-pixel header and
        /// 20-pixel lines gives 20.
        /// </summary>
        private int ComputePageHeight()
        {
            return (Height - ColumnHeaderSize)/LineHeight;
        }

        /// <summary>
        /// Shares the usable width among visible columns in proportion to RelativeWidth, after
        /// subtracting 4 pixels per divider and 2 less than the scrollbar width when it is shown.
        /// With relative widths 1 and 3 and Width 404 without a scrollbar, 400 pixels give widths
        /// 100 and 300 at Left 0 and 104; truncation may leave a few pixels unused.
        /// </summary>
        private void RecalculateRelativeColumnSizes()
        {
            if (_treeBinding == null)
                return;
            var visibleColumns = _treeBinding.Columns.Where(c => c.IsVisible).ToArray();
            var fullWidth = visibleColumns.Sum(c => c.RelativeWidth);
            var dividersWidth = visibleColumns.Length*4 - 4;
            int harness;
            if (_scrollballVertical.Visible)
                harness = _scrollballVertical.Width - 2;
            else
                harness = 0;
            var scrollballWidth = harness;
            SetHeaderWidth(Width - scrollballWidth);
            var widthAvailable = Width - dividersWidth - scrollballWidth;
            var x = 0;
            foreach (var column in visibleColumns)
            {
                column.Width = (int) ((decimal) column.RelativeWidth/fullWidth*widthAvailable);
                column.Left = x;
                x += column.Width + 4;
            }
            _scrollballVertical.Left = Width - _scrollballVertical.Width;
            _scrollballVertical.Height = Height;
        }

        /// <summary>
        /// Reverse of RecalculateRelativeColumnSizes: current pixel widths become relative widths
        /// scaled to the usable width, so a later resize keeps the proportions the user dragged.
        /// Widths 100 and 300 with 400 usable stay 100 and 300.
        /// </summary>
        public void AlignColumnLayoutRelativeSizes()
        {
            var visibleColumns = _treeBinding.Columns.Where(c => c.IsVisible).ToArray();
            var maximumColumnWidth = visibleColumns.Sum(c => c.Width);
            var dividersWidth = visibleColumns.Length * 4 - 4;
            int harness;
            if (_scrollballVertical.Visible)
                harness = _scrollballVertical.Width - 2;
            else
                harness = 0;
            var scrollballWidth = harness;
            var availableWidth = Width - scrollballWidth - dividersWidth;
            foreach (var column in visibleColumns)
                column.RelativeWidth = (int) (availableWidth*((decimal) column.Width/maximumColumnWidth));
            TriggerLayoutUpdated();
        }

        /// <summary>
        /// Setting Value also raises ValueChanged, which updates _topRow when the scrollbar is
        /// visible; _topRow is set here too so a hidden scrollbar still resets.
        /// </summary>
        public void ScrollToTop()
        {
            _scrollballVertical.Value = 0;
            _topRow = _scrollballVertical.Value;
            RecalculateVisuals();
            Invalidate();
        }

        /// <summary>
        /// Visuals are rebuilt because every paintable object captured the previous palette in its
        /// GridContext.
        /// </summary>
        public void SetColors(LightweightColor foregroundColor, LightweightColor backgroundColor)
        {
            _palette = new Palette(foregroundColor, backgroundColor);
            BackColor = Color.FromArgb(backgroundColor.ToArgb());
            RecalculateVisuals();
            Invalidate();
        }

        /// <summary>
        /// Writes the binding and then the sort directives to one Unicode binary stream, encoded as
        /// Base64; SetLayoutData reads them back in the same order.
        /// </summary>
        public string GetLayoutData()
        {
            string result;
            using (var memoryStream = new MemoryStream())
            {
                var writer = new BinaryWriter(memoryStream, Encoding.Unicode);
                var serializer = new HeavyweightBinarySerializer();
                serializer.Serialize(_treeBinding, writer);
                serializer.SerializeList(DataSortOrder,writer);
                var base64String = Convert.ToBase64String(memoryStream.ToArray());
                result = base64String;
            }
            return result;
        }

        /// <summary>
        /// Layout is applied only when the stored binding still matches the current model;
        /// otherwise the current state is kept. Any failure is logged and resets to no binding and
        /// no sorting, so the next EnsureBindingExists builds a default one.
        /// </summary>
        public void SetLayoutData(string data)
        {
            try
            {
                using (var memoryStream = new MemoryStream(Convert.FromBase64String(data)))
                {
                    var reader = new BinaryReader(memoryStream, Encoding.Unicode);
                    var deserializer = new HeavyweightBinarySerializer();
                    var treeBinding = deserializer.Deserialize<TreeGridBinding>(reader);
                    if (treeBinding != null && treeBinding.VerifyIfInSyncWithCurrentModel())
                    {
                        _treeBinding = treeBinding;
                        DataSortOrder = deserializer.DeserializeList<DataSortDirective>(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
                _treeBinding = null;
                DataSortOrder = new List<DataSortDirective>();
            }
        }

        /// <summary>
        /// Both exports start from the root rows and write the resulting text to the given path.
        /// </summary>
        public void ExportContentsToTextFile(FilePath filePath)
        {
            var content = TreeGridTextExporter.ExportTreeListContentToText(this, _treeRows.RootRows);
            filePath.WriteContent(content);
        }

        public void ExportContentsToCsvFile(FilePath filePath)
        {
            var content = TreeGridCsvExporter.ExportTreeListContentToCsv(this, _treeRows.RootRows);
            filePath.WriteContent(content);
        }

        /// <summary>
        /// Rows not present in the current collection are ignored. Otherwise ancestors are expanded
        /// first so the row has an index in ExpandedRows before scrolling to it.
        /// </summary>
        public void SetFocusedRow(TreeGridRow row)
        {
            var freshRow = _treeRows.GetRowById(row.Id);

            if (freshRow == null)
                return;

            ExpandParents(freshRow);
            FocusedRow = freshRow;
            
            AlignTopRowToFocusedRow(FocusedRow);
            Invalidate();
        }

        /// <summary>
        /// Each collapsed ancestor goes through ToggleRowExpansion, so the choice is cached and the
        /// layout is recalculated once per ancestor.
        /// </summary>
        private void ExpandParents(TreeGridRow row)
        {
            foreach (TreeGridRow parent in row.GetParentage())
            {
                if (parent.IsExpanded)
                    continue;
                ToggleRowExpansion(parent);
            }
        }

        /// <summary>
        /// Leaves the view alone when the row is already in the window Value to Value+page-2.
        /// Otherwise it scrolls so the row lands three rows below the top; index 40 gives Value 37,
        /// and rows near the top clamp to 0.
        /// </summary>
        private void AlignTopRowToFocusedRow(TreeGridRow row)
        {
            if (!_scrollballVertical.Visible) 
                return;
            var rowIndex = _treeRows.ExpandedRows.IndexOf(row);
            if (rowIndex >= _scrollballVertical.Value && rowIndex <= _scrollballVertical.Value + ComputePageHeight() - 2)
                return;
            _scrollballVertical.Value = Math.Max(0, rowIndex - 3);
            _topRow = _scrollballVertical.Value;
            Invalidate();
        }

        /// <summary>
        /// Puts the given row at the top of the page by moving the scrollbar to its index in the
        /// visible rows.
        /// </summary>
        public void SetTopVisibleRow(TreeGridRow row)
        {
            var rowIndex = _treeRows.ExpandedRows.IndexOf(row);
            _scrollballVertical.Value = rowIndex;
            _topRow = _scrollballVertical.Value;
            Invalidate();
        }

        #region Events

        public event EventHandler SecondaryStateImageClick
        {
            add => Events.AddHandler(EventSecondaryStateImageClick, value);
            remove => Events.RemoveHandler(EventSecondaryStateImageClick, value);
        }

        public event EventHandler FocusedRowChanged
        {
            add => Events.AddHandler(EventFocusedTreeIndexChanged, value);
            remove => Events.RemoveHandler(EventFocusedTreeIndexChanged, value);
        }

        public event EventHandler LayoutUpdated
        {
            add => Events.AddHandler(EventLayoutUpdated, value);
            remove => Events.RemoveHandler(EventLayoutUpdated, value);
        }

        public event EventHandler SortOrderChanged
        {
            add => Events.AddHandler(EventSortOrderChanged, value);
            remove => Events.RemoveHandler(EventSortOrderChanged, value);
        }

        #endregion

        #region Raising events
        
        /// <summary>
        /// Handlers are fetched from the Events list and invoked with a null EventArgs.
        /// </summary>
        public void InvokeSecondaryImageClick()
        {
            ((EventHandler) Events[EventSecondaryStateImageClick])?.DynamicInvoke(this, null);
        }

        #endregion

        /// <summary>
        /// Only the first visible column is told it is first, matching AddRowToPaintableObjects,
        /// where that column also draws nesting.
        /// </summary>
        public void AutoSizeColumns()
        {
            var firstColumn = true;
            foreach (var column in Columns)
            {
                if (!column.IsVisible)
                    continue;
                column.AutoSizeToFitData(_treeRows, firstColumn, this, _palette);
                firstColumn = false;
            }
            TriggerLayoutUpdated();
        }

        public void ExpandAll()
        {
            SetRowExpansionState(true);
        }

        public void CollapseAll()
        {
            SetRowExpansionState(false);
        }

        /// <summary>
        /// Walks every row, not just visible ones, without recalculating per row, then performs a
        /// single layout and visual rebuild.
        /// </summary>
        private void SetRowExpansionState(bool newExpandedState)
        {
            foreach (var row in _treeRows.AllRows)
                RowExpand(row, newExpandedState, false);
            RecalculateScrollbarVisibility();
            RecalculateRelativeColumnSizes();
            RecalculateVisuals();
            Invalidate();
        }

        /// <summary>
        /// Does nothing until BindToRows has supplied rows; after that a resize recomputes the page
        /// size, scrollbar, column widths and visible objects in that order.
        /// </summary>
        private void DoResize()
        {
            if (_treeRows == null)
                return;
            RecalculateScrollbarVisibility();
            RecalculateRelativeColumnSizes();
            RecalculateVisuals();
            Invalidate();
        }
    }
}

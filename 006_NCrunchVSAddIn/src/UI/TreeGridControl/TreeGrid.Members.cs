using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    /// <summary>
    /// The members the tool windows use beyond drawing and navigation: drawing options, scaling,
    /// stored layout and sort order, inline value editors, column fitting and the events for them.
    /// </summary>
    public partial class TreeGrid
    {
        private readonly Dictionary<string, MountedInlineEditor> _mountedInlineEditors = new Dictionary<string, MountedInlineEditor>();
        private bool _clickPendingForMouseUp;
        private IUIScaling _uiScaling;
        private CachedImageList _cachedTreeImagesPrimary;
        private CachedImageList _cachedTreeImagesSecondary;

        public bool DrawCellBorder { get; set; } = true;

        public bool DrawExpander { get; set; } = true;

        public bool DrawHighlightedSelectedRow { get; set; } = true;

        /// <summary>
        /// Space left of the first column's content, before nesting and the expander.
        /// </summary>
        public int LeftMargin { get; set; } = 5;

        public VScrollBar VerticalScollBar => _scrollballVertical;

        public CachedImageList CachedTreeImagesPrimary => cachedImages(ref _cachedTreeImagesPrimary, TreeImagesPrimary);

        public CachedImageList CachedTreeImagesSecondary => cachedImages(ref _cachedTreeImagesSecondary, TreeImagesSecondary);

        private static CachedImageList cachedImages(ref CachedImageList cache, ImageList images)
        {
            if (images == null)
                return null;
            if (cache == null || cache.Images != images)
                cache = new CachedImageList(images);
            return cache;
        }

        /// <summary>
        /// Setting the scaling (when the IDE's DPI changes) rescales rows, fonts and the layout.
        /// </summary>
        public IUIScaling UiScaling
        {
            get => _uiScaling;
            set
            {
                _uiScaling = value;
                OnDpiChanged(value.GetScalingFactor(this));
                LineHeight = (int) (20*ScalingFactor);
                _palette = new Palette(new LightweightColor(_palette.ForegroundColor.ToArgb()), _palette.Background, value, this);
                RelayoutRows();
            }
        }

        public event CellValueChangedEventHandler CellValueChangedByUser;

        public event RequiresResizeHandler RequiresResize;

        public event ScrollBarMovedHandler ScrollBarChanged;

        /// <summary>
        /// Reports a value the user entered in a cell; the window owning the grid stores it. The
        /// rows are then drawn again, as the handler may have updated them.
        /// </summary>
        public void UpdateCellValue(TreeGridRow row, object newValue)
        {
            CellValueChangedByUser?.Invoke(row, newValue);
            RefreshVisuals();
        }

        public void TriggerLayoutUpdated()
        {
            RelayoutRows();
            ((EventHandler) Events[EventLayoutUpdated])?.Invoke(this, EventArgs.Empty);
        }

        private void RelayoutRows()
        {
            if (_treeRows != null)
                RecalculateScrollbarVisibility();
            RecalculateRelativeColumnSizes();
            RecalculateVisuals();
            Invalidate();
        }

        /// <summary>
        /// Editable cells (their column names the editor type and the row allows editing), cells
        /// drawn by a value renderer, or plain text cells. A row whose type source gives no type (a
        /// settings category row has no value type) gets a plain cell.
        /// </summary>
        private PaintableObject CreateBodyCell(GridContext context)
        {
            if (context.Column.EditorTypeSourceProperty != null && context.Row.UserCanEditValues)
                return new EditableBodyCell(context);
            if (context.Column.ValueTypeToRenderFor != null || context.Column.RendererTypeSourceProperty?.GetValue(context.Row, null) != null)
                return new RenderableBodyCell(context);
            return new PaintableBodyCell(context);
        }

        #region Stored layout and sort order

        /// <summary>
        /// The visible columns in display order with their relative widths, named by property.
        /// </summary>
        public TreeGridLayoutData GetTreeLayoutData()
        {
            if (_treeBinding == null)
                return null;

            return new TreeGridLayoutData(Columns.Where(c => c.IsVisible)
                .Select(c => new LayoutColumn { Name = c.Property.Name, RelativeWidth = c.RelativeWidth }).ToList());
        }

        /// <summary>
        /// Shows the stored columns in their stored order and widths, ahead of the others, which
        /// are hidden. Names no longer on the bound row type are skipped; a layout naming none of
        /// the current columns changes nothing. Needs a binding (BindToRows) first.
        /// </summary>
        public void SetTreeLayoutData(TreeGridLayoutData layout)
        {
            if (layout == null || _treeBinding == null)
                return;

            var orderedColumns = new List<Columns.TreeGridColumn>();
            foreach (var layoutColumn in layout.Columns)
            {
                var column = Columns.FirstOrDefault(c => c.Property.Name == layoutColumn.Name);
                if (column == null || orderedColumns.Contains(column))
                    continue;
                column.RelativeWidth = layoutColumn.RelativeWidth;
                orderedColumns.Add(column);
            }

            if (orderedColumns.Count == 0)
                return;

            var hiddenColumns = Columns.Except(orderedColumns).ToList();
            Columns.Clear();
            foreach (var column in orderedColumns)
            {
                column.IsVisible = true;
                Columns.Add(column);
            }
            foreach (var column in hiddenColumns)
            {
                column.IsVisible = false;
                Columns.Add(column);
            }

            RelayoutRows();
        }

        public TreeGridDataSortOrder GetTreeSortOrder()
        {
            return new TreeGridDataSortOrder(DataSortOrder
                .Select(d => new LayoutSortDirective { Name = d.Property.Name, SortOrder = d.SortOrder }).ToList());
        }

        /// <summary>
        /// Replaces the sort order with the stored one; sort keys naming properties the bound row
        /// type no longer has are dropped. Needs a binding (BindToRows) first.
        /// </summary>
        public void SetTreeSortOrder(TreeGridDataSortOrder sortOrder)
        {
            if (sortOrder == null || _treeBinding == null)
                return;

            DataSortOrder = sortOrder.GetDataSortDirectives(_treeBinding.BoundType);
            foreach (var column in Columns)
                column.SortOrder = SortOrder.None;
            _treeBinding.ApplyDefaultSortOrder(DataSortOrder);
            Invalidate();
        }

        #endregion

        #region Inline editors

        /// <summary>
        /// Places the editor's control over the row's cell; one editor per row, so an editor
        /// already there is replaced.
        /// </summary>
        public void MountInlineEditor(TreeGridValueEditor editor, TreeGridRow row)
        {
            UnmountEditorForRow(row.Id);
            _mountedInlineEditors[row.Id] = new MountedInlineEditor(editor, _topRow, row);
            Controls.Add(editor.MountableControl);
            RefreshVisuals();
        }

        public TreeGridValueEditor GetMountedInlineEditor(string rowId)
        {
            MountedInlineEditor mountedEditor;
            return _mountedInlineEditors.TryGetValue(rowId, out mountedEditor) ? mountedEditor.Editor : null;
        }

        public void UnmountEditorForRow(string rowId)
        {
            MountedInlineEditor mountedEditor;
            if (!_mountedInlineEditors.TryGetValue(rowId, out mountedEditor))
                return;

            _mountedInlineEditors.Remove(rowId);
            Controls.Remove(mountedEditor.Editor.MountableControl);
            RefreshVisuals();
            Focus();
        }

        /// <summary>
        /// Rebuilding the child controls drops the editors' controls; they are put back, shown
        /// only while their row is on the visible page.
        /// </summary>
        private void RemountInlineEditorControls()
        {
            foreach (var mountedEditor in _mountedInlineEditors.Values)
            {
                var control = mountedEditor.Editor.MountableControl;
                if (!Controls.Contains(control))
                    Controls.Add(control);
                var rowIndex = _treeRows.ExpandedRows.IndexOf(mountedEditor.Row);
                control.Visible = rowIndex >= _topRow && rowIndex < _topRow + ComputePageHeight();
            }
        }

        #endregion

        /// <summary>
        /// A placeholder message without a link.
        /// </summary>
        public void SetPlaceholderText(string placeHolderContentText)
        {
            SetPlaceholderText(placeHolderContentText, null, null);
        }

        /// <summary>
        /// The rows as aligned text columns, as ExportContentsToTextFile writes them.
        /// </summary>
        public string ExportContentsToString()
        {
            return _treeRows == null ? string.Empty : TreeGridTextExporter.ExportTreeListContentToText(this, _treeRows.RootRows);
        }

        #region Column fitting

        /// <summary>
        /// Sizes every visible column to its widest value (or title) and returns the width the
        /// columns and their dividers need together.
        /// </summary>
        public int CalculateAndApplyWidthRequiredForColumns()
        {
            if (_treeBinding == null)
                return 0;

            var visibleColumns = Columns.Where(c => c.IsVisible).ToArray();
            var firstColumn = true;
            foreach (var column in visibleColumns)
            {
                if (_treeRows != null && _treeRows.ExpandedRows.Count > 0)
                    column.AutoSizeToFitData(_treeRows, firstColumn, this, _palette);
                else
                    column.RelativeWidth = Graphics.MeasureString(column.Title, _palette.Font).ToSize().Width;
                firstColumn = false;
            }

            RelayoutRows();
            return visibleColumns.Sum(c => c.RelativeWidth) + visibleColumns.Length*4 - 4;
        }

        /// <summary>
        /// When the columns' widths add up to more than the grid shows, the largest column gives
        /// up the difference (down to a fifth of its width), so the others keep their full width.
        /// </summary>
        public void ShrinkLargestColumnForBestFit()
        {
            if (_treeBinding == null)
                return;

            var visibleColumns = Columns.Where(c => c.IsVisible).ToArray();
            if (visibleColumns.Length == 0)
                return;

            var scrollbarWidth = _scrollballVertical.Visible ? _scrollballVertical.Width - 2 : 0;
            var availableWidth = Width - (visibleColumns.Length*4 - 4) - scrollbarWidth;
            var excess = visibleColumns.Sum(c => c.RelativeWidth) - availableWidth;
            if (excess > 0)
            {
                var largestColumn = visibleColumns.OrderByDescending(c => c.RelativeWidth).First();
                largestColumn.RelativeWidth = Math.Max(largestColumn.RelativeWidth - excess, largestColumn.RelativeWidth/5);
            }

            RelayoutRows();
        }

        #endregion

        #region Mouse

        /// <summary>
        /// The object under the mouse chooses the cursor and the tooltip.
        /// </summary>
        private void DoMouseMove(MouseEventArgs e)
        {
            var objectUnderMouse = _paintableObjects.FirstOrDefault(o => o.ContainsPosition(e.X, e.Y));
            Cursor = objectUnderMouse?.GetCursor(e.X, e.Y) ?? Cursors.Default;

            var toolTipText = objectUnderMouse?.GetToolTip(e.X, e.Y);
            if (toolTipText == _currentToolTipText)
                return;
            _currentToolTipText = toolTipText;
            _toolTip.SetToolTip(this, toolTipText);
        }

        /// <summary>
        /// Scrolls by the system's wheel step, within the range that still fills a page.
        /// </summary>
        private void DoMouseWheel(MouseEventArgs e)
        {
            if (!_scrollballVertical.Visible)
                return;

            var rowOffset = -e.Delta*SystemInformation.MouseWheelScrollLines/120;
            var lastTopRow = _scrollballVertical.Maximum - ComputePageHeight() + 1;
            _scrollballVertical.Value = Math.Max(0, Math.Min(lastTopRow, _scrollballVertical.Value + rowOffset));
        }

        /// <summary>
        /// A press that started no drag becomes a click on release (right clicks were dispatched
        /// when pressed).
        /// </summary>
        private void DoMouseUp(MouseEventArgs e)
        {
            if (!_clickPendingForMouseUp)
                return;
            _clickPendingForMouseUp = false;
            ProcessClickType(e.X, e.Y, ClickTypeFromMouseEvent(e));
        }

        #endregion
    }

    /// <summary>
    /// Keeps one copy of each image of an image list (reading ImageList.Images creates a new
    /// bitmap every time).
    /// </summary>
    public class CachedImageList
    {
        private readonly Dictionary<int, Image> _images = new Dictionary<int, Image>();

        public CachedImageList(ImageList images)
        {
            Images = images;
        }

        public ImageList Images { get; }

        public Image GetImage(int index)
        {
            Image image;
            if (!_images.TryGetValue(index, out image))
            {
                image = Images.Images[index];
                _images[index] = image;
            }
            return image;
        }
    }
}

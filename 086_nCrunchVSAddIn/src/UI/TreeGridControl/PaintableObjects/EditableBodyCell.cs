/*
 * Paints an editable grid cell. The current value is drawn by a renderer chosen from the row's
 * editor type, and edit and clear icons appear at the right edge when no inline editor is mounted
 * for the row. Clicking the edit icon creates and activates an editor, and mounts it inline if it
 * exposes a control. Clicking clear sets the cell value to null through the tree grid. Once an
 * editor exists, the renderer is no longer painted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class EditableBodyCell : PaintableRowObject
    {
        protected static Bitmap _editImage = Icons.Notebook;
        protected static Bitmap _clearImage = Icons.Clear;

        private TreeGridValueEditor _editor;
        private TreeGridValueRenderer _renderer;

        public EditableBodyCell(GridContext context) : base(context)
        {
            // The value area starts at the cell width less a scaled 2-pixel margin and shrinks by
            // each icon added.
            var width = context.Dimensions.Width - context.Scale(2);

            // The row's editor type source property decides both the renderer chosen here and the
            // editor created on click.
            var type = (Type)context.Column.EditorTypeSourceProperty.GetValue(context.Row, null);

            // When an editor is already mounted for this row, the editor positions itself among
            // the child objects and no icons are added.
            var editorMounted = context.TreeGrid.GetMountedInlineEditor(context.Row.Id);
            if (editorMounted == null)
            {
                var editLeft = context.Dimensions.Right - context.Scale(_editImage.Width) - context.Scale(2);
                // Centres the icon vertically: a 20-pixel cell with a 16-pixel scaled icon gives a
                // top offset of 2.
                var editTop = context.Dimensions.Top + (context.Dimensions.Height - context.Scale(_editImage.Height)) / 2;
                var editImage = new PaintableImage(_editImage, context.RespecifyDimensions(new Rectangle(editLeft, editTop, 0, 0)));
                editImage.ToolTip = "Click to change";
                editImage.OnClick += notebook_OnClick;
                ChildObjects.Add(editImage);
                // For example, a 16-pixel icon at scale 1 takes 14 pixels from the value area.
                width -= context.Scale(_editImage.Width) - context.Scale(2);

                // The clear icon appears only when the cell has a value and the row allows
                // clearing, and it sits directly left of the edit icon.
                if (context.Column.Property.GetValue(context.Row, null) != null && context.Row.CanClearEditValues)
                {
                    var clearLeft = editLeft - context.Scale(_clearImage.Width);
                    var clearImage = new PaintableImage(_clearImage, context.RespecifyDimensions(new Rectangle(clearLeft, editTop, 0, 0)));
                    clearImage.ToolTip = "Clear the property value (caution)";
                    clearImage.OnClick += clear_OnClick;
                    ChildObjects.Add(clearImage);
                    width -= context.Scale(_clearImage.Width) - context.Scale(2);
                }
            }
            else
            {
                editorMounted.AlignWithContext(ChildObjects, context);
            }

            // A final scaled 2-pixel margin before the renderer's area.
            width = width - context.Scale(2);

            // The renderer gets its own context with the narrowed width, so the value it draws
            // stays clear of the icons.
            _renderer = CellInteractivityFactory.CreateRendererForValueType(type, context.Column.Property.GetValue(context.Row, null), new GridContext(
                context.TreeGrid,
                new Rectangle(context.Dimensions.Left, context.Dimensions.Top, width, context.Dimensions.Height),
                context.Row,
                context.Column,
                context.Palette));
        }

        /// <summary>
        /// Handles the edit icon. A new editor is created for the current editor type and kept in
        /// _editor, which stops Paint from drawing the renderer.
        /// </summary>
        private void notebook_OnClick(PaintableImage obj)
        {
            var type = (Type)_context.Column.EditorTypeSourceProperty.GetValue(_context.Row, null);
            _editor = CellInteractivityFactory.CreateEditorForValueType(type);
            _editor.Activate(_context, type);

            // Only editors that expose a control are mounted inline in the grid.
            if (_editor.MountableControl != null)
            {
                _context.TreeGrid.MountInlineEditor(_editor, _context.Row);
            }
        }

        private void clear_OnClick(PaintableImage obj)
        {
            // Null is written as the cleared value.
            _context.TreeGrid.UpdateCellValue(_context.Row, null);
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            drawBackground(graphics, palette, _context.Dimensions);
            base.Paint(graphics, palette);
            paintCellBoundaries(graphics, palette);
            if (_editor == null)
                _renderer.Paint(graphics, palette);
        }

        public override string GetToolTip(int viewX, int viewY)
        {
            // An icon's tooltip takes precedence; otherwise the renderer's tooltip is used, or
            // null when there is no renderer.
            return base.GetToolTip(viewX, viewY) ?? _renderer?.ToolTip;
        }
    }
}

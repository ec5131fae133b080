/*
 * Paints an editable grid cell as a value renderer. When no inline editor is mounted for the row,
 * it adds an edit button at the cell's right edge, plus a clear button when the value is set and
 * clearable. The constructor lays out these child buttons, narrows the width left for the renderer
 * by the space they take, and builds the renderer for that narrowed area. Clicking edit activates
 * an editor and mounts it inline when it supplies a control. Clicking clear writes null through
 * the tree grid.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers;
using System;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class EditableBodyCell : PaintableRowObject
    {
        private TreeGridValueEditor _editor;
        private TreeGridValueRenderer _renderer;

        /// <summary>
        /// These images are shared by all instances, and their widths drive the button layout
        /// below.
        /// </summary>
        protected static Bitmap _editImage = TreeGridResources.Edit;
        protected static Bitmap _clearImage = TreeGridResources.Clear;

        public EditableBodyCell(GridContext context)
            : base(context)
        {
            var editType = (Type)context.Column.EditorTypeSourceProperty.GetValue(context.Row, null);

            // This is the width available to the renderer, reduced step by step. With scale 1, a
            // 100-pixel cell and 16-pixel images, it goes to 98, then 84 after the edit button, 70
            // after the clear button and 68 after the final 2-pixel trim.
            var contentRightPadding = context.Dimensions.Width - context.Scale(2);

            var inlineEditorViewport = context.TreeGrid.GetMountedInlineEditor(context.Row.Id);

            GridContext renderContext;

            if (inlineEditorViewport == null)
            {
                {
                    // The edit button sits 2 scaled pixels from the right edge and is centred
                    // vertically. The clear button is placed immediately to its left.
                    var editButtonViewX = context.Dimensions.Right - context.Scale(_editImage.Width) - context.Scale(2);
                    var editButtonViewY = context.Dimensions.Top + ((context.Dimensions.Height - context.Scale(_editImage.Height))/2);

                    var editPaintable = new PaintableImage(_editImage,
                        context.RespecifyDimensions(new Rectangle(editButtonViewX, editButtonViewY, 0, 0)));
                    editPaintable.ToolTip = "Edit this value";
                    editPaintable.OnClick += OnEdit;
                    ChildObjects.Add(editPaintable);

                    contentRightPadding -= context.Scale(_editImage.Width) - context.Scale(2);

                    if (context.Column.Property.GetValue(context.Row, null) != null && context.Row.CanClearEditValues)
                    {
                        var clearPaintable = new PaintableImage(_clearImage, context.RespecifyDimensions(new Rectangle(editButtonViewX - context.Scale(_clearImage.Width), editButtonViewY, 0, 0)));
                        clearPaintable.ToolTip = "Clear this value";
                        clearPaintable.OnClick += OnClear;
                        ChildObjects.Add(clearPaintable);

                        contentRightPadding -= context.Scale(_clearImage.Width) - context.Scale(2);
                    }
                }
            }
            else
            {
                // With an editor already mounted, the buttons are left out and the viewport is
                // positioned for this cell instead.
                inlineEditorViewport.AlignWithContext(ChildObjects, context);
            }

            contentRightPadding -= context.Scale(2);

            renderContext = new GridContext(context.TreeGrid,
                                            new Rectangle(
                                                context.Dimensions.Left,
                                                context.Dimensions.Top,
                                                contentRightPadding,
                                                context.Dimensions.Height),
                                            context.Row,
                                            context.Column,
                                            context.Palette);

            _renderer = CellInteractivityFactory.CreateRendererForValueType(editType, renderContext.Column.Property.GetValue(renderContext.Row, null), renderContext);
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            drawBackground(graphics, palette, _context.Dimensions);
            base.Paint(graphics, palette);
            paintCellBoundaries(graphics, palette);

            // Once this cell has activated an editor, the renderer is no longer painted.
            if (_editor == null)
                _renderer.Paint(graphics, palette);
        }

        private void OnEdit(PaintableImage buttonImage)
        {
            // The editor type is read from the row again at click time, so it reflects the row's
            // current state.
            var editorType = (Type)_context.Column.EditorTypeSourceProperty.GetValue(_context.Row, null);
            _editor = CellInteractivityFactory.CreateEditorForValueType(editorType);
            _editor.Activate(_context, editorType);

            if (_editor.MountableControl != null)
                _context.TreeGrid.MountInlineEditor(_editor, _context.Row);
        }

        private void OnClear(PaintableImage buttonImage)
        {
            _context.TreeGrid.UpdateCellValue(_context.Row, null);
        }

        public override string GetToolTip(int viewX, int viewY)
        {
            var baseToolTip = base.GetToolTip(viewX, viewY);
            if (baseToolTip != null)
                return baseToolTip;

            return _renderer?.ToolTip;
        }
    }
}

/*
 * Wraps a value renderer chosen from the column so a cell can draw a typed value. The renderer
 * paints last, above the background, children and borders, and supplies a tooltip when no child
 * does.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    using System.Drawing;
    using VSAddIn.UI.TreeGridControl.Interactive;
    using VSAddIn.UI.TreeGridControl.Interactive.Renderers;

    public class RenderableBodyCell : PaintableRowObject
    {
        private TreeGridValueRenderer _treeTextRenderer;

        public RenderableBodyCell(GridContext context) : base(context)
        {
            // The column's fixed value type is used when set; otherwise the type is read from a
            // row property through reflection, and the value passed to the factory is read the
            // same way.
            var rendererType = context.Column.ValueTypeToRenderFor ?? (System.Type)context.Column.RendererTypeSourceProperty.GetValue(context.Row, null);

            _treeTextRenderer = CellInteractivityFactory.CreateRendererForValueType(rendererType, context.Column.Property.GetValue(context.Row, null), context);
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            drawBackground(graphics, palette, _context.Dimensions);

            base.Paint(graphics, palette);

            paintCellBoundaries(graphics, palette);

            _treeTextRenderer.Paint(graphics, palette);
        }

        public override string GetToolTip(int viewX, int viewY)
        {
            var childToolTip = base.GetToolTip(viewX, viewY);

            if (childToolTip != null)
            {
                return childToolTip;
            }

            return _treeTextRenderer?.ToolTip;
        }
    }
}

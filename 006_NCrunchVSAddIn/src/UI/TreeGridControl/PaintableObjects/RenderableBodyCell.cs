/*
 * Body cell that paints its value through a renderer built by the factory for a value type. That
 * type is the column's fixed type if one is set, otherwise a Type read from a property on the row.
 */
using System;
using System.Drawing;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

public class RenderableBodyCell : PaintableRowObject
{
    private TreeGridValueRenderer _renderer;

    public RenderableBodyCell(GridContext context) : base(context)
    {
        Type valueType;

        if (context.Column.ValueTypeToRenderFor != null)
            valueType = context.Column.ValueTypeToRenderFor;
        else
            valueType = (Type)context.Column.RendererTypeSourceProperty.GetValue(context.Row, null);

        _renderer = CellInteractivityFactory.CreateRendererForValueType(valueType, context.Column.Property.GetValue(context.Row, null), context);
    }

    public override void Paint(Graphics graphics, Palette palette)
    {
        drawBackground(graphics, palette, _context.Dimensions);

        // The order matters: background first, then children, then borders and focus lines, with
        // the renderer drawn on top.
        base.Paint(graphics, palette);

        paintCellBoundaries(graphics, palette);

        _renderer.Paint(graphics, palette);
    }

    public override string GetToolTip(int viewX, int viewY)
    {
        string baseToolTip = base.GetToolTip(viewX, viewY);

        // Tooltips from children or the cell itself take precedence over the renderer's text.
        if (baseToolTip != null)
            return baseToolTip;

        return _renderer?.ToolTip;
    }
}

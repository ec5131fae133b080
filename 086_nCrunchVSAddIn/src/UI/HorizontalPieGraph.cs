/*
 * A double-buffered WinForms control that stores an array of pie sections and border settings and
 * repaints when either method that sets or refreshes its data is called. Painting fills the whole
 * control with BackColor, run through ErrorHandler.DoWithErrorHandling.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI;

public class HorizontalPieGraph : Control
{
    private          PieSection[] m_sections;
    private Color m_borderColour;

    private bool m_drawBorder = true;

    public HorizontalPieGraph()
    {
        DoubleBuffered = true;
        BorderColor    = Color.Black;
    }

    public Color BorderColor
    {
        get => m_borderColour;
        set => m_borderColour = value;
    }

    public          bool DrawBorder
    {
        get => m_drawBorder;
        set => m_drawBorder = value;
    }

    /// <summary>
    /// Public so a caller can paint the graph onto a Graphics other than the control's own. OnPaint
    /// also routes through here.
    /// </summary>
    public void DoPaint(Graphics graphics) => ErrorHandler.DoWithErrorHandling(() => DrawPie(graphics), null);

    private void DrawPie(Graphics graphics)
    {
        var brush = new SolidBrush(BackColor);
        graphics.FillRectangle(brush, 0, 0, Width, Height);
    }

    public void SetSections(PieSection[] sections)
    {
        // The array reference is kept as passed. Invalidate only schedules a repaint rather than
        // drawing immediately.
        m_sections = sections;
        Invalidate();
    }

    /// <summary>
    /// Repaints without replacing the sections, for when the stored array's contents have changed.
    /// </summary>
    public void RefreshData() { Invalidate(); }

    public PieSection[] Sections => m_sections;

    protected override void OnPaint(PaintEventArgs e) { DoPaint(e.Graphics); }
}

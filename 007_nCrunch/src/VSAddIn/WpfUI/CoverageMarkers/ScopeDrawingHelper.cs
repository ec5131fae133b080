/*
 * Adds scope bracket lines to a marker's DrawingGroup when the specification marks a scope start,
 * a scope end or both. The marker styles call it after adding their own shapes and before
 * freezing. Each bracket is an L of two lines in its own colour, built as one frozen
 * GeometryDrawing.
 */
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public static class ScopeDrawingHelper
    {
        public static void DrawScopeBrackets( MarkerDrawingSpecification specification, DrawingGroup group )
        {
            // A marker that neither opens nor closes a scope gets no brackets, and the group is
            // left unchanged.
            if ( !specification.IsScopeStart && !specification.IsScopeEnd )
                return;

            // A boundary height of 20 gives an aligned height of 16 and an offset of about 2.67.
            var offset = specification.AlignedBoundaryHeight/6;
            var width = specification.BoundaryWidth;

            // Opening bracket: a line across the top at y 0, then down the right edge to the
            // offset.
            if ( specification.IsScopeStart )
                group.Children.Add( drawBracket( specification.OpenBracketColor.ToWpfColor(), specification, new LineGeometry( new Point( 0, 0 ), new Point( width, 0 ) ), new LineGeometry( new Point( width, 0 ), new Point( width, offset ) ) ) );

            // Closing bracket: a line across at aligned height plus offset, about 18.67, then up
            // the right edge to 16.
            if ( specification.IsScopeEnd )
                group.Children.Add( drawBracket( specification.CloseBracketColor.ToWpfColor(), specification, new LineGeometry( new Point( 0, specification.AlignedBoundaryHeight + offset ), new Point( width, specification.AlignedBoundaryHeight + offset ) ), new LineGeometry( new Point( width, specification.AlignedBoundaryHeight + offset ), new Point( width, specification.AlignedBoundaryHeight ) ) ) );

        }

        private static GeometryDrawing drawBracket( Color bracketColor, MarkerDrawingSpecification specification, params LineGeometry[] geometry )
        {
            var colorBrush = new SolidColorBrush( bracketColor );
            colorBrush.Freeze();

            // Bracket lines are 2 units wide and share one GeometryGroup, so each bracket is a
            // single drawing.
            var edgePen = new Pen( colorBrush, 2 );
            edgePen.Freeze();

            var group = new GeometryGroup();

            foreach ( var line in geometry )
                group.Children.Add( line );

            group.Freeze();

            var result = new GeometryDrawing( colorBrush, edgePen, group );
            result.Freeze();
            return result;
        }
    }
}

/*
 * Builds coverage marker drawings and caches them by specification. The constructor finds every
 * concrete IMarkerStyle class in its own assembly and creates one instance of each. A request
 * first checks the cache. On a miss it picks the style by class name, asks that style for a
 * drawing, attaches an Image that layers a transparent hit rectangle over the drawing, and stores
 * the result. Later requests with an equal specification therefore get the same object, so caching
 * depends on MarkerDrawingSpecification's equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using nCrunch.Common.Containers;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class MarkerDrawingFactory : IMarkerDrawingFactory
    {
        /// <summary>
        /// Cache keyed by specification; nothing in this class removes entries.
        /// </summary>
        private readonly IDictionary<MarkerDrawingSpecification, MarkerDrawing> _drawings;
        private readonly IList<IMarkerStyle> _markerStyles;


        public MarkerDrawingFactory()
        {
            _drawings = new Dictionary<MarkerDrawingSpecification, MarkerDrawing>();
            // Activator.CreateInstance needs a public parameterless constructor on each matching
            // class, otherwise construction throws.
            _markerStyles = GetType().Assembly.GetTypes().Where(IsMarkerStyle).Select(Activator.CreateInstance).Cast<IMarkerStyle>().ToList();
        }

        public MarkerDrawing GetDrawingBySpecification(MarkerDrawingSpecification specification)
        {
            var cachedDrawing = _drawings.TryGet(specification);
            if (cachedDrawing != null)
                return cachedDrawing;

            // The style is the one whose class name is a name of the specification's style value;
            // Single throws unless exactly one style matches.
            var drawing = _markerStyles.Single(m => (CoverageMarkerStyle) Enum.Parse(typeof(CoverageMarkerStyle), m.GetType().Name) == specification.Style).GetDrawing(specification);
            // The Image is attached before caching, so every drawing this method returns already
            // has one.
            DrawImageOnDrawing(specification, drawing);

            _drawings.Add(specification, drawing);

            return drawing;
        }

        /// <summary>
        /// Puts the boundary rectangle over the style's drawing and wraps the frozen group as the
        /// marker's Image, leaving Drawing itself unchanged.
        /// </summary>
        private void DrawImageOnDrawing(MarkerDrawingSpecification specification, MarkerDrawing drawing)
        {
            var boundaryBox = getBoundaryGeometry(specification);
            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(drawing.Drawing);
            drawingGroup.Children.Add(boundaryBox);
            drawingGroup.Freeze();
            drawing.Image = new DrawingImage(drawingGroup);
        }

        private GeometryDrawing getBoundaryGeometry(MarkerDrawingSpecification specification)
        {
            var transparentColour = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            transparentColour.Freeze();

            // For BoundaryHeight 20 the hit area is 6 units wide and AlignedBoundaryHeight tall.
            var boundaryWidth = specification.BoundaryHeight*0.3;

            // The rectangle covers the entire height of a line so that detection of clicks around the
            // coverage marker can be detected. It should always be transparent.
            var rectangle = new RectangleGeometry(new Rect(0, 0, boundaryWidth, specification.AlignedBoundaryHeight));
            var boundaryOutline = new Pen(transparentColour, 0.6);
            boundaryOutline.Freeze();
            
            var boundaryDrawing = new GeometryDrawing(transparentColour, boundaryOutline, rectangle);
            boundaryDrawing.Freeze();
            return boundaryDrawing;
        }

        /// <summary>
        /// Interfaces and abstract bases are skipped, so only classes that can be instantiated are
        /// collected.
        /// </summary>
        private static bool IsMarkerStyle(Type type)
        {
            return typeof (IMarkerStyle).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract;
        }
    }
}

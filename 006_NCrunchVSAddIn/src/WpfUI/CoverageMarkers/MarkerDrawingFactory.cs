/*
 * Builds marker drawings and caches them by specification. The constructor finds every type in
 * this assembly that implements IMarkerStyle and instantiates each one. A request returns the
 * cached drawing if there is one; otherwise it picks the style whose class name parses to the
 * requested enum value, draws it, wraps it with a transparent box and stores it. The cache relies
 * on the specification's value equality, and entries are never removed, so each distinct
 * specification is built once per factory.
 */
using nCrunch.Common.Containers;
using nCrunch.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class MarkerDrawingFactory : IMarkerDrawingFactory
    {
        private readonly IDictionary<MarkerDrawingSpecification, MarkerDrawing> _cachedDrawings;
        private readonly IList<IMarkerStyle> _styles;
       
        public MarkerDrawingFactory()
        {
            _cachedDrawings = new Dictionary<MarkerDrawingSpecification, MarkerDrawing>();
            // GetInterfaces includes inherited interfaces, so subclasses such as SmallCircle are
            // picked up too. Each type found needs a constructor Activator can call without
            // arguments, or construction throws.
            _styles = GetType()
                .Assembly
                .GetTypes()
                .Where(t => t.GetInterfaces().Any(i => i == typeof(IMarkerStyle)))
                .Select<Type, object>(Activator.CreateInstance)
                .Cast<IMarkerStyle>()
                .ToList();
        }

        public MarkerDrawing GetDrawingBySpecification(MarkerDrawingSpecification specification)
        {
            // A null result is treated as a cache miss.
            var cachedDrawing = _cachedDrawings.TryGet(specification);

            if (cachedDrawing != null)
                return cachedDrawing;

            // Style lookup is by class name equal to a name of the enum value (compared as values, since
            // one value can have several names); renaming a class or enum value without the other makes Single throw.
            var style = _styles.Single(d => (CoverageMarkerStyle) Enum.Parse(typeof(CoverageMarkerStyle), d.GetType().Name) == specification.Style);
            var drawing = style.GetDrawing(specification);

            // The box is added before caching, so every cached entry already has its Image set.
            addInvisibleHitBoxToDrawing(specification, drawing);
            // Dictionary.Add throws on a duplicate key; this line is reached only after a miss for
            // this specification.
            _cachedDrawings.Add(specification, drawing);

            return drawing;
        }

        /// <summary>
        /// Puts the transparent rectangle first and the marker second in a new frozen group, then
        /// assigns the group as the drawing's Image; Drawing itself stays unwrapped.
        /// </summary>
        private void addInvisibleHitBoxToDrawing(MarkerDrawingSpecification specification, MarkerDrawing drawing)
        {
            var solidBrush = getInvisibleDrawing(specification);

            var group = new DrawingGroup();

            group.Children.Add(solidBrush);
            group.Children.Add(drawing.Drawing);

            group.Freeze();

            drawing.Image = new DrawingImage(group);
        }

        /// <summary>
        /// Returns a filled, fully transparent rectangle, so the image's bounds span the marker
        /// area even where the marker draws nothing.
        /// </summary>
        private GeometryDrawing getInvisibleDrawing(MarkerDrawingSpecification specification)
        {
            var invisibleBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            invisibleBrush.Freeze();

            var inboxLineWidth = specification.BoundaryWidth;
            // The rectangle is inset 0.3 on each side. Width 12 and height 16 at scale 0.8 give a
            // rectangle 11.4 by 12.2 at (0.3, 0.3). Max keeps the width from going negative when
            // BoundaryWidth is below 0.6.
            var inboxWindow = new Rect(0.3, 0.3, Math.Max(0d, inboxLineWidth - (0.6)), specification.AlignedBoundaryHeight - (0.6));
            var boundaryWidth = new RectangleGeometry(inboxWindow);
            var invisibleRect = new Pen(invisibleBrush, 0.6);
            invisibleRect.Freeze();
            var invisibleSquare = new GeometryDrawing(invisibleBrush, invisibleRect, boundaryWidth);
            invisibleSquare.Freeze();
            return invisibleSquare;
        }
    }
}

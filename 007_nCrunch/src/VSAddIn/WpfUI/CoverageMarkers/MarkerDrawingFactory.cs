/*
 * Builds and caches one marker image per specification. The style whose class name matches the
 * requested enum value draws the shape. A transparent rectangle is then layered with it to give
 * the image the full marker area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
	public class MarkerDrawingFactory : IMarkerDrawingFactory
	{
		/// <summary>
		/// Equal specifications reuse the same frozen drawing; entries are never removed.
		/// </summary>
		private IDictionary<MarkerDrawingSpecification, MarkerDrawing> _cachedDrawings;
		private IList<IMarkerStyle> _styles;
		
		public MarkerDrawingFactory()
		{
			_cachedDrawings = new Dictionary<MarkerDrawingSpecification, MarkerDrawing>();
			// Instantiates every type in this assembly that implements IMarkerStyle, through its
			// parameterless constructor.
			_styles = GetType().Assembly.GetTypes()
				.Where(t => t.GetInterfaces().Any(i => i == typeof (IMarkerStyle)))
				.Select(Activator.CreateInstance)
				.Cast<IMarkerStyle>()
				.ToList();
		}

		public MarkerDrawing GetDrawingBySpecification(MarkerDrawingSpecification specification)
		{
			var drawing = _cachedDrawings.TryGet(specification);
			if (drawing != null)
				return drawing;

			// Single throws unless exactly one style class is named like the enum value, so enum
			// member names and class names must stay in step.
			drawing = _styles.Single(d => d.GetType().Name == specification.Style.ToString()).GetDrawing(specification);
			addInvisibleHitBoxToDrawing(specification, drawing);
			_cachedDrawings.Add(specification, drawing);
			
			return drawing;
		}

		private void addInvisibleHitBoxToDrawing(MarkerDrawingSpecification specification, MarkerDrawing drawing)
		{
			var newDrawing = getInvisibleDrawing(specification);

			var group = new DrawingGroup();
			group.Children.Add(drawing.Drawing);
			group.Children.Add(newDrawing);
			group.Freeze();

			drawing.Image = new DrawingImage(group);
		}

		private GeometryDrawing getInvisibleDrawing(MarkerDrawingSpecification specification)
		{
			var primaryBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
			primaryBrush.Freeze();
			var width = specification.BoundaryWidth;

			// An alpha-0 brush still takes part in WPF hit testing, so the whole BoundaryWidth by
			// AlignedBoundaryHeight area receives mouse events.
			var geometry = new RectangleGeometry(new Rect(0, 0, width, specification.AlignedBoundaryHeight));

			var pen = new Pen(primaryBrush, 0.6);
			pen.Freeze();
			var geometryDrawing = new GeometryDrawing(primaryBrush, pen, geometry);
			geometryDrawing.Freeze();
			return geometryDrawing;
		}
	}
}

/*
 * Describes a requested marker by style, boundary size and two colours, and gives value equality
 * over all five fields so it can key the factory's drawing cache.
 */
using System.Windows.Media;
using nCrunch.Core.Configuration;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public class MarkerDrawingSpecification
  {
    public MarkerDrawingSpecification(CoverageMarkerStyle style, double boundaryHeight, double boundaryWidth, Color color, Color secondaryColor)
    {
      SecondaryColor = secondaryColor;
      Style = style;
      Color = color;
      BoundaryWidth = boundaryWidth;
      BoundaryHeight = boundaryHeight;
    }

    public double BoundaryHeight { get; private set; }

    /// <summary>
    /// The aligned height is 80% of the boundary height; for example, 20 gives 16.
    /// </summary>
    public double AlignedBoundaryHeight
    {
      get { return BoundaryHeight*0.8; }
    }

    public double BoundaryWidth { get; private set; }
    public Color Color { get; private set; }
    public Color SecondaryColor { get; private set; }
    public CoverageMarkerStyle Style { get; private set; }

    public override bool Equals(object obj)
    {
      // A null or foreign object fails the type test and so compares unequal.
      if (!(obj is MarkerDrawingSpecification)) return false;
      if (ReferenceEquals(obj, this)) return true;

      var specification = (MarkerDrawingSpecification)obj;

      // Heights and widths are compared with exact floating-point equality, so sizes that differ
      // only slightly get separate cache entries.
      return specification.Color == Color &&
             specification.BoundaryHeight == BoundaryHeight &&
             specification.BoundaryWidth == BoundaryWidth &&
             specification.Style == Style &&
             specification.SecondaryColor == SecondaryColor;
    }

    public bool Equals(MarkerDrawingSpecification other)
    {
      return !ReferenceEquals(null, other) && Equals((object)other);
    }

    public override int GetHashCode()
    {
      // The hash is computed only from the fields that Equals compares, so equal specifications
      // always hash alike.
      return Color.GetHashCode() ^ SecondaryColor.GetHashCode() ^ BoundaryHeight.GetHashCode() ^ BoundaryWidth.GetHashCode() & Style.GetHashCode();
    }
  }
}

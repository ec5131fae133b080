/*
 * Reuses Circle with a diameter of 35% of the boundary height.
 */
using System.Windows;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public class SmallCircle : Circle
  {
    protected override double CircleWidth
    {
      get { return 0.35; }
    }
  }
}

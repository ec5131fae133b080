/*
 * Circle marker with a diameter of 0.35 of the boundary height instead of 0.47; the drawing is
 * otherwise unchanged.
 */
using nCrunch.Core.Configuration;
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class SmallCircle : Circle
    {
        protected override double CircleWidth => 0.35;
    }
}

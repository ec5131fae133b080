/*
 * Circle marker variant that overrides CircleWidth with 0.35.
 */
namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class SmallCircle : Circle
    {
        protected override double CircleWidth => 0.35;
    }
}

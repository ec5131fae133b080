/*
 * A Circle variant whose CircleWidth factor is 0.35.
 */
namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class SmallCircle : Circle
    {
        protected override double CircleWidth => 0.35;
    }
}

/*
 * SmallCircle variant that turns on Circle's nib, drawn only when the width leaves room.
 */
using nCrunch.Core.Configuration;
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class SmallCircleWithNib : SmallCircle
    {
        protected override bool HasNib => true;
    }
}

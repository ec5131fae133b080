/*
 * Settings for the marker style and whether marker colours auto-adjust.
 */
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.WpfUI
{
    public interface IWpfCoverageMarkerSettings
    {
        bool AutoAdjustMarkerColors { get; }
        CoverageMarkerStyle MarkerStyle { get; }
    }
}

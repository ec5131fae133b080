/*
 * Read-only WPF coverage marker settings: automatic colour adjustment and marker style.
 */
using nCrunch.Core.Configuration;

namespace nCrunch.WpfUI
{
    public interface IWpfCoverageMarkerSettings
    {
        bool AutoAdjustMarkerColors { get; }
        CoverageMarkerStyle MarkerStyle { get; }
    }
}

/*
 * Read-only settings giving the coverage marker style and whether marker colours are adjusted
 * automatically.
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

/*
 * Declares the marker style setting and whether marker colours adjust automatically.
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

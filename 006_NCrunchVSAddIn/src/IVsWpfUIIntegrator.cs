/*
 * Declares WPF integration setup, the status icon position and a top-level menu check.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn
{
  public interface IVsWpfUIIntegrator
  {
    void EnsureWpfIntegrationIsHookedUp();
    Coordinate GetPositionOfStatusIcon();
    bool IsNCrunchATopLevelMenuItem();
  }
}

/*
 * Declares WPF UI hookup, the status icon's position, and a check for a top-level menu item.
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

/*
 * Exposes the host Visual Studio version, as an enum and a string, and whether a solution is
 * building.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn
{
    public interface IPackageServiceProvider
    {
        VisualStudioVersion VisualStudioVersion { get; }
        string VisualStudioVersionString { get; }
        bool IsSolutionBuilding { get; }
    }
}

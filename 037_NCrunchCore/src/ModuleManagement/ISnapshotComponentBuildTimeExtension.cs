using nCrunch.Common.ModuleManagement;

namespace nCrunch.Core.ModuleManagement
{
    /// <summary>
    /// A module extension that takes part in building a component (beside ISnapshotComponentExtension,
    /// which takes part in loading it).
    /// </summary>
    public interface ISnapshotComponentBuildTimeExtension : ITransientModuleExtension
    {
    }
}

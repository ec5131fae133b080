namespace nCrunch.Common.ModuleManagement
{
    /// <summary>
    /// A module extension the engine consults for single jobs (such as one component being loaded)
    /// rather than one it keeps hold of.
    /// </summary>
    public interface ITransientModuleExtension : IModuleExtension
    {
    }
}

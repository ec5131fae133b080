namespace nCrunch.Common.ModuleManagement
{
    /// <summary>
    /// Marks a type that a module offers to the engine (test framework, build extension and so on);
    /// ModuleExtensionLocator finds extensions by the interfaces they implement.
    /// </summary>
    public interface IModuleExtension
    {
    }
}

namespace nCrunch.Core
{
    /// <summary>
    /// The engine's assembly resolver, registered in the service locator so it lives as long as
    /// the process that hosts the engine.
    /// </summary>
    public interface IAssemblyResolver
    {
    }
}

/*
 * Contract for a build engine that holds its parameters and reports availability.
 */
namespace nCrunch.Core.BuildManagement
{
    public interface IRegisteredBuildEngine
    {
        BuildSystemParameters Parameters { get; }
        bool CheckIsAvailable();
    }
}

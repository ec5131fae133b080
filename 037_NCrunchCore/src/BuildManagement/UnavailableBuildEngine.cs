/*
 * Registered build engine that keeps the parameters it was given but always reports itself as
 * unavailable.
 */
namespace nCrunch.Core.BuildManagement
{
    public class UnavailableBuildEngine : IRegisteredBuildEngine
    {
        public UnavailableBuildEngine(BuildSystemParameters parameters)
        {
            Parameters = parameters;
        }

        public BuildSystemParameters Parameters { get; }

        public bool CheckIsAvailable()
        {
            return false;
        }
    }
}

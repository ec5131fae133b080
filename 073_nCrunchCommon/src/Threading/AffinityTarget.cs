/*
 * Selects which affinity setting SetProcessCoreAffinity applies to a given process.
 */
namespace nCrunch.Common.Threading
{
    public enum AffinityTarget
    {
        Engine,
        Task,
        Ide,
        Secondary
    }
}

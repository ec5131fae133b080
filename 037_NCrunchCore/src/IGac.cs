/*
 * Contract for checking whether an assembly, by short or full name, is in the GAC.
 */
namespace nCrunch.Core
{
    public interface IGac
    {
        bool IsAssemblyLoadedInGac(string shortOrFullAssemblyName);
    }
}

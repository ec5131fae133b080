/*
 * Declares a single check that takes a short or full assembly name and returns a boolean.
 */
namespace nCrunch.Reflection
{
    public interface IGac
    {
        bool IsAssemblyLoadedInGac(string shortOrFullAssemblyName);
    }
}

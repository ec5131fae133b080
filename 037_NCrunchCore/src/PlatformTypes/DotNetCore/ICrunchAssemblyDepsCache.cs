/*
 * Caches deps files keyed by target framework plus assembly file name without extension;
 * TryGetDepsForNCrunchAssembly looks one up and Store records one.
 */
namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public interface ICrunchAssemblyDepsCache
    {
        DepsFile TryGetDepsForNCrunchAssembly(string targetFramework, string assemblyFileNameWithoutExtension);
        void Store(string targetFramework, string assemblyFileNameWithoutExtension, DepsFile depsFile);
    }
}

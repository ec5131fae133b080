/*
 * Resolver that returns the framework version fixed at construction. It gives the same value on
 * every call and does no detection of its own.
 */
using nCrunch.Compiler;

namespace nCrunch.Core.BuildManagement;

public class StaticBuildProcessFrameworkResolver : IBuildProcessFrameworkVersionResolver
{
    private DotNetClassicFrameworkVersion _frameworkVersion;

    public StaticBuildProcessFrameworkResolver(DotNetClassicFrameworkVersion frameworkVersion)
    {
        _frameworkVersion = frameworkVersion;
    }

    public DotNetClassicFrameworkVersion ResolveBuildProcessFrameworkVersion()
    {
        return _frameworkVersion;
    }
}

/*
 * Contract for choosing the classic .NET Framework version for build processes.
 */
using nCrunch.Compiler;

namespace nCrunch.Core.BuildManagement;

public interface IBuildProcessFrameworkVersionResolver
{
    DotNetClassicFrameworkVersion ResolveBuildProcessFrameworkVersion();
}

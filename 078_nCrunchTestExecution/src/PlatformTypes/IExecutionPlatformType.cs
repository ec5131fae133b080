/*
 * Declares a platform type and how it maps an assembly path to the runtime assembly path for that
 * platform.
 */
using nCrunch.Common.IO;

namespace nCrunch.TestExecution.PlatformTypes
{
    public interface IExecutionPlatformType
    {
        FilePath GetRuntimeAssemblyPath(FilePath assemblyPath);
        PlatformType PlatformType { get; }
    }
}

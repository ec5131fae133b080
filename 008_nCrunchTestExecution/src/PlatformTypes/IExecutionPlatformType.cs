/*
 * Contract pairing a platform type with a mapping from an assembly path to its runtime assembly
 * path.
 */
using nCrunch.Common.IO;

namespace nCrunch.TestExecution.PlatformTypes
{
    public interface IExecutionPlatformType
    {
        PlatformType PlatformType { get; }

        FilePath GetRuntimeAssemblyPath(FilePath assemblyPath);
    }
}

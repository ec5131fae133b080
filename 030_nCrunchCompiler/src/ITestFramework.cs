using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A test framework as the engine uses it: its description and the hooks it has into the
    /// build and the test environment (see TestFramework, which gives every hook a default).
    /// </summary>
    public interface ITestFramework : IModuleExtension
    {
        TestFrameworkDescription GetDescription();

        DirectoryPath GetDirectoryToCleanUpOnTermination(IBuildPlatformType platformType, DirectoryPath solutionDirectory);

        DirectoryPath GetCustomWorkingDirectory(IBuildPlatformType platformType, DirectoryPath solutionDirectory);

        DynamicProxyInfo[] GetDynamicProxiesRequired(IBuildPlatformType platformType, FilePath[] referencedAssemblies);

        void AdjustAssemblyReferences(IList<AssemblyReferenceFile> existingAssemblyReferences, IList<FilePath> contentFilePaths);
    }
}

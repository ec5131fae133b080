/*
 * Contract for reading the assembly version recorded in an assembly file.
 */
using nCrunch.Common.IO;
using nCrunch.TestExecution;

namespace nCrunch.Core.BuildManagement
{
    public interface IAssemblyVersionReader
    {
        AssemblyReferenceVersion ReadAssemblyVersion(FilePath assemblyFilePath);
    }
}

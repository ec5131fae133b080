/*
 * Reads an assembly's four-part version from its CIL metadata, loading the file inside a session
 * on a fresh CilContext, and returns it as an AssemblyReferenceVersion.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil;
using nCrunch.TestExecution;

namespace nCrunch.Core.BuildManagement
{
    public class AssemblyVersionReader : IAssemblyVersionReader
    {
        public AssemblyReferenceVersion ReadAssemblyVersion(FilePath assemblyFilePath)
        {
            var cilContext = new CilContext();
            using(new CilSession(cilContext))
            { 
                var cilAssembly = CilAssembly.Load(assemblyFilePath, cilContext);

                var version = $"{cilAssembly.Name.MajorVersion}.{cilAssembly.Name.MinorVersion}.{cilAssembly.Name.BuildNumber}.{cilAssembly.Name.RevisionNumber}";

                return new AssemblyReferenceVersion(version);
            }
        }
    }
}

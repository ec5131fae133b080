/*
 * Adapts a CilContext to Gallio's IReflectionPolicy: Gallio asks for assemblies by name or file,
 * the context loads them, and each result goes back wrapped in a GallioAssemblyWrapper.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Common.IO;
using Gallio.Common.Reflection;

namespace nCrunch.Module.Gallio.Integration.ReflectionWrapper
{
    public class GallioCilContext : IReflectionPolicy
    {
        /// <summary>
        /// Does both kinds of load; it is assigned only in the constructor.
        /// </summary>
        private CilContext _context;

        public GallioCilContext(CilContext context)
        {
            _context = context;
        }

        public IAssemblyInfo LoadAssembly(System.Reflection.AssemblyName assemblyName)
        {
            return new GallioAssemblyWrapper(_context.LoadAssembly(assemblyName));
        }

        public IAssemblyInfo LoadAssemblyFrom(string assemblyFile)
        {
            // The file string is read as an absolute path.
            return new GallioAssemblyWrapper(_context.LoadAssembly(FilePath.FromAbsolutePath(assemblyFile)));
        }
    }
}

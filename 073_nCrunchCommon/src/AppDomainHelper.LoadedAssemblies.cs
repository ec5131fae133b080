using System;
using System.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Common
{
    public static partial class AppDomainHelper
    {
        /// <summary>
        /// The files of the assemblies loaded in the domain (dynamic assemblies and those loaded
        /// from memory have none), each once. The IDE passes these to the engine as the assemblies
        /// it already holds.
        /// </summary>
        public static FilePath[] GetLoadedAssemblyPaths(AppDomain domain)
        {
            return domain.GetAssemblies()
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
                .Select(a => a.Location)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(FilePath.FromAbsolutePath)
                .ToArray();
        }
    }
}

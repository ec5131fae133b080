using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace nCrunch.Core
{
    /// <summary>
    /// Looks for an assembly in the global assembly cache folders of this runtime (the .NET
    /// Framework's on Windows, Mono's gac folder under Mono). A full name must also match the
    /// version.
    /// </summary>
    public class Gac : IGac
    {
        public bool IsAssemblyLoadedInGac(string shortOrFullAssemblyName)
        {
            var assemblyName = new AssemblyName(shortOrFullAssemblyName);

            foreach (var gacDirectory in getGacDirectories())
            {
                var assemblyDirectory = Path.Combine(gacDirectory, assemblyName.Name);
                if (!Directory.Exists(assemblyDirectory))
                    continue;

                // Version folders are named "<version>_<culture>_<token>" (with a "v4.0_" prefix
                // in the .NET 4 cache).
                if (assemblyName.Version == null || Directory.GetDirectories(assemblyDirectory).Select(Path.GetFileName).Any(d => d.Replace("v4.0_", "").StartsWith(assemblyName.Version + "_")))
                    return true;
            }

            return false;
        }

        private static string[] getGacDirectories()
        {
            if (Type.GetType("Mono.Runtime") != null)
                return new[] { Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location)), "gac") };

            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return new[] { @"Microsoft.NET\assembly\GAC_MSIL", @"Microsoft.NET\assembly\GAC_32", @"Microsoft.NET\assembly\GAC_64", @"assembly\GAC_MSIL", @"assembly\GAC_32", @"assembly\GAC_64", @"assembly\GAC" }
                .Select(d => Path.Combine(windows, d)).ToArray();
        }
    }
}

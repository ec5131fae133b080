/*
 * Resolves assemblies that the runtime cannot find by itself. First it reuses an already-loaded
 * assembly with the same simple name. Failing that, it loads a .dll or .exe of that name from the
 * install directory named by an environment variable.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;

namespace nCrunch.TaskRunner
{
    public static class TaskEnvironmentLightweightAssemblyResolver
    {
        public static void Hookup()
        {            
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
        }

        public static void Unhook()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolve;
        }

        static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Matching ignores version, culture and key, so the first loaded assembly with the
            // same simple name is returned even if its version differs.
            var assembliesWithMatchingNames = AppDomain.CurrentDomain.GetAssemblies().Where(x => getShortAssemblyName(args.Name) == x.GetName().Name).ToList();
            if (assembliesWithMatchingNames.Count > 0)
                return assembliesWithMatchingNames[0];

            // The .dll is tried before the .exe; if neither exists, null lets the normal load
            // failure proceed.
            string dllFileAttempt = Environment.GetEnvironmentVariable("NCrunch.InstallPath") + "\\" + getShortAssemblyName(args.Name) + ".dll";
            if (File.Exists(dllFileAttempt))
                return Assembly.LoadFrom(dllFileAttempt);

            string exeFileAttempt = Environment.GetEnvironmentVariable("NCrunch.InstallPath") + "\\" + getShortAssemblyName(args.Name) + ".exe";
            if (File.Exists(exeFileAttempt))
                return Assembly.LoadFrom(exeFileAttempt);

            return null;
        }

        private static string getShortAssemblyName(string assemblyName)
        {
            if (assemblyName.Contains(","))
                return assemblyName.Substring(0, assemblyName.IndexOf(','));
            else
                return assemblyName;
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace nCrunch.Common
{
    public static partial class AppDomainHelper
    {
        /// <summary>
        /// The assembly loaded in the domain whose file name is the given one, with or without its
        /// extension ("nCrunch.TaskRunner" or "nCrunch.TaskRunner.dll"); null when none is loaded.
        /// Names compare without regard to case.
        /// </summary>
        public static Assembly GetAssemblyByFileName(this AppDomain domain, string assemblyFileName)
        {
            var name = assemblyFileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || assemblyFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(assemblyFileName)
                : assemblyFileName;

            return domain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

// Stand-in for Gapotchenko.FX.Diagnostics.Process (ReadEnvironmentVariables only): reads the environment another
// process started with. On Linux it comes from /proc/<pid>/environ; other systems are not served by this stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Gapotchenko.FX.Diagnostics
{
    public static class ProcessEnvironmentExtensions
    {
        /// <summary>
        /// The variables as name and value, names compared case-sensitively as the system does.
        /// Throws when the process's environment cannot be read (e.g. another user's process).
        /// </summary>
        public static IReadOnlyDictionary<string, string> ReadEnvironmentVariables(this Process process)
        {
            var environFile = "/proc/" + process.Id + "/environ";
            if (!File.Exists(environFile))
                throw new PlatformNotSupportedException("The environment of process " + process.Id + " cannot be read on this system.");

            var variables = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in Encoding.UTF8.GetString(File.ReadAllBytes(environFile)).Split('\0'))
            {
                var separator = entry.IndexOf('=');
                if (separator > 0)
                    variables[entry.Substring(0, separator)] = entry.Substring(separator + 1);
            }

            return variables;
        }
    }
}

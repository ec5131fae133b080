using System.Diagnostics;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Re-signs a rewritten assembly with its strong name key, using the strong name tool of the
    /// installed framework (sn -R).
    /// </summary>
    public class AssemblySigner
    {
        /// <summary>
        /// Returns what the tool printed; a failed signing throws with that text.
        /// </summary>
        public string SignAssemblyWithKey(FilePath assemblyFilePath, FilePath keyFilePath)
        {
            var startInfo = new ProcessStartInfo("sn", "-q -R \"" + assemblyFilePath.AbsolutePath + "\" \"" + keyFilePath.AbsolutePath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                    throw new System.Exception("Unable to re-sign assembly " + assemblyFilePath + " with key " + keyFilePath + ": " + output);

                return output;
            }
        }
    }
}

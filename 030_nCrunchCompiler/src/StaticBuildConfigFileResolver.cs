/*
 * Finds a named build configuration file in the directory of the assembly that declares this
 * resolver's runtime type.
 */
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    public class StaticBuildConfigFileResolver : IBuildConfigFileResolver
    {
        private readonly string buildFileName;

        public StaticBuildConfigFileResolver(string buildFileName)
        {
            this.buildFileName = buildFileName;
        }

        public FilePath ResolveBuildConfigFile()
        {
            // GetType() makes a subclass look beside its own assembly; the lookup runs on each
            // call.
            return GetType().Assembly.GetLocationOnDisk(true).Directory.GetFile(buildFileName, false);
        }
    }
}

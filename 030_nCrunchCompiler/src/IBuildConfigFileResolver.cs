/*
 * Abstracts how the compiler finds its build configuration file.
 */
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    public interface IBuildConfigFileResolver
    {
        FilePath ResolveBuildConfigFile();
    }
}

/*
 * Prepares a build sandbox for a processor architecture and executable title, and exposes the
 * sandbox's config file and process loader as properties.
 */
using nCrunch.Compiler;
using nCrunch.Common.IO;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.BuildSandbox
{
    public interface IBuildSandboxResolver
    {
        void InitialiseSandbox(EffectiveProcessorArchitecture processorArchitecture, string exeTitle);

        FilePath ConfigFile { get; }
        IProcessLoader ProcessLoader { get; }
    }
}

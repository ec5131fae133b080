/*
 * Declares a build sandbox that is initialised for a processor architecture and executable title,
 * and exposes a config file and process loader.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler;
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

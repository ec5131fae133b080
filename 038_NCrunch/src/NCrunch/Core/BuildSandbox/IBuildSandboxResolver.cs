/*
 * Declares a contract for setting up a build sandbox for a processor architecture and executable
 * title, and for exposing its config file and process loader.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.BuildSandbox
{
    public interface IBuildSandboxResolver
    {
        void InitialiseSandbox(EffectiveProcessorArchitecture processorArchitecture, String exeTitle);

        FilePath ConfigFile { get; }

        IProcessLoader ProcessLoader { get; }
    }
}

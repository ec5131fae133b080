/*
 * Runs MSBuild command lines in a working directory, optionally with custom environment variables,
 * and reports whether the tool is available.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public interface IMSBuildCommandTool
    {
        MSBuildInvocationResult Invoke(DirectoryPath workingDirectory, string commandLine, IList<CustomVariable> customEnvironmentVariables = null);
        bool IsAvailable { get; }
        /// <summary>
        /// Setup is separate from construction and takes the build engine and IDE descriptor.
        /// </summary>
        void Initialise(BuildEngineId buildEngine, IDEDescriptor ideDescriptor);
    }
}

using System;
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.PlatformTypes;

namespace nCrunch.Compiler
{
    /// <summary>
    /// The instructions for the analysis build of one component in the build process: the
    /// project and its XML, how the build is to be run, and the values to read from it.
    /// </summary>
    [Serializable]
    public class ComponentLoadParameters
    {
        public int[] AllowedCpuCores { get; set; }
        public FilePath ProjectFilePath { get; set; }
        public BuildXml BuildXml { get; set; }
        public string UseBuildConfiguration { get; set; }
        public string UseBuildPlatform { get; set; }
        public DirectoryPath SolutionDir { get; set; }
        public string SolutionName { get; set; }
        public List<string> ImportExpressionsToEvaluate { get; set; }
        public EffectiveProcessorArchitecture BuildProcessEffectiveProcessorArchitecture { get; set; }
        public BuildEngineId BuildEngineId { get; set; }
        public string TargetFramework { get; set; }
        public CustomVariable[] CustomBuildProperties { get; set; }
        public MSBuildLogVerbosity BuildLogVerbosity { get; set; }

        /// <summary>
        /// Tried in order; the first that applies gives the component's platform type.
        /// </summary>
        public IPlatformTypeFactory[] PlatformTypeFactories { get; set; }

        /// <summary>
        /// The modules' load-time query types; the build process creates one of each and hands
        /// them back filled in the analysis result.
        /// </summary>
        public ModuleTypeReference[] LoadTimeQueryDeclarations { get; set; }
    }
}

using System;
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// What loading a project worked out about it, as the build needs it: its language and output,
    /// the values it sets in its build XML, and the SDK and packages it builds with.
    /// </summary>
    [Serializable]
    public class LoadOutput
    {
        public LoadOutput()
        {
            NugetPackageDirectories = new DirectoryPath[0];
            ReferencedFrameworks = new List<ReferencedFramework>();
            ExplicitlyAddedFrameworkReferences = new string[0];
            DotNetCliToolReferences = new DotNetCliToolReference[0];
        }

        public ProgrammingLanguage Language { get; set; }
        public DirectoryPath ForegroundBuildOutputPath { get; set; }
        public bool OutputDirIsOverridden { get; set; }
        public string AssemblyNameInBuildXml { get; set; }
        public FilePath AssemblyKeyFileInBuildXml { get; set; }
        public ProcessorArchitecture MSBuildProcessorArchitecture { get; set; }
        public DotNetCoreSdkVersion DotNetCoreSdkVersion { get; set; }
        public DirectoryPath[] NugetPackageDirectories { get; set; }
        public List<ReferencedFramework> ReferencedFrameworks { get; set; }
        public string[] ExplicitlyAddedFrameworkReferences { get; set; }
        public string PrepareForBuildDependsOn { get; set; }
        public string AfterMicrosoftNETSdkTargets { get; set; }
        public string CustomAfterMicrosoftCommonTargets { get; set; }
        public DotNetCliToolReference[] DotNetCliToolReferences { get; set; }

        /// <summary>
        /// Null for a project that does not take its items from the SDK's default globs.
        /// </summary>
        public ExcludedDefaultItems ExcludedDefaultItems { get; set; }

        /// <summary>
        /// The server project this project is linked to, if any; the build finds it among the
        /// implicitly referenced projects.
        /// </summary>
        public FilePath LinkedServerProject { get; set; }

        /// <summary>
        /// Set when the project's code is compiled with the runtime-async feature on.
        /// </summary>
        public bool RuntimeAsyncEnabled { get; set; }
    }
}

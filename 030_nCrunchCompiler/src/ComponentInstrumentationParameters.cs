/*
 * Holds, as a plain serializable set of read/write properties, the inputs for one component's
 * processing: flags for optional behaviours, path and id lookups, a performance tracker, platform
 * and framework choices, and expected counts. It has no logic of its own, so callers must fill in
 * what they need before passing it on.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.InlineDirectives;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;

namespace nCrunch.Compiler
{
    /// <summary>
    /// [Serializable] allows binary serialization of instances, which succeeds only if every
    /// property value's type is serializable too.
    /// </summary>
    [Serializable]
    public class ComponentInstrumentationParameters
    {
        public bool InstrumentAssembly { get; set; }
        public PerfTracker PerfTracker { get; set; }
        public IBuildPlatformType PlatformType { get; set; }
        public ModuleExtensionReference[] InstrumentationExtensions { get; set; }
        public TestFrameworkSelection TestFrameworkSelection { get; set;  }
        public ComponentUniqueName ComponentUniqueName { get; set; }
        public int ComponentMappingId { get; set; }
        public StaticReferenceAssemblyHashContainer ReferenceAssemblyHashContainer { get; set; }
        /// <summary>
        /// The key is a code file path and the value is the MemberId that identifies that file,
        /// which is the key type used by InstrumentationDirectivesByCodeFileId.
        /// </summary>
        public Dictionary<FilePath, MemberId> CodeFileIdsByFilePath { get; set; }
        /// <summary>
        /// Maps a workspace path to a code file path. In CoverageReportStructure, a map of this
        /// shape turns each PDB document path into its reported path and falls back to the
        /// document's own path.
        /// </summary>
        public Dictionary<FilePath, FilePath> CodeFilePathsByWorkspaceFilePath { get; set; }
        public Dictionary<MemberId, ParsedInlineDirectives> InstrumentationDirectivesByCodeFileId { get; set; }
        public ComponentSourceLineMap SourceLineMap { get; set; }
        public bool HashAssemblyMembers { get; set; }
        public bool InstrumentForPerformanceMeasurement { get; set; }
        public bool InstrumentForClassCoverage { get; set; }
        public bool DetectStackOverflow { get; set; }
        public bool ControlThreadAffinity { get; set; }
        public bool EnableRdi { get; set; }
        public bool CollectControlFlow { get; set; }
        /// <summary>
        /// This can be null when no key file is given, since FilePath is a reference type and has
        /// no default here.
        /// </summary>
        public FilePath AssemblyKeyFile { get; set; }
        public bool VerboseLogging { get; set; }
        public bool ProxyProcessIsActive { get; set; }
        public DirectoryPath WorkspaceBasePath { get; set; }
        public LoadOutput LoadOutput { get; set; }
        public bool ExtractCoverageReportStructure { get; set; }
        public DirectoryPath OriginalProjFilePathOnClient { get; set; }
        public int ExpectedRdiDataPointCount { get; set; }
        public int ExpectedRdiScopeCount { get; set; }
        public RegisteredRdiDataTypeHandler[] RdiDataTypeHandlers { get; set; }
    }
}

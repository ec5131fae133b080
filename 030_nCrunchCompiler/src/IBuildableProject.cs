using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A project loaded into the MSBuild of one build engine (each Visual Studio integration and
    /// the .NET SDK has its own), which the build process edits, queries and builds. Initialise
    /// comes first.
    /// </summary>
    public interface IBuildableProject
    {
        void Initialise(BuildXml buildXml, FilePath projectFilePath, FilePath originalProjectFilePath, IDictionary<string, string> globalProperties, DirectoryPath msBuildDirectory);

        void Unload();

        void RemoveItems(string itemName);

        /// <summary>
        /// Keeps the project's own references that name one of the given (framework) assemblies,
        /// pointed at them, and drops the others.
        /// </summary>
        void AdjustAssemblyReferencesToAlignWithWorkspace(IList<FilePath> sdkAssemblyReferenceFilePaths);

        void AddComponentReferences(IEnumerable<AssemblyReferenceFile> references);

        IList<string> GetBuildMessages();

        BuildQueryOutput GetOutputFromTarget(FilePath projectFilePath, string targetName, MSBuildLogVerbosity logLevel);

        void SetPrepareForBuildDependsOn(string value);

        IList<string> GetImportedProjectList();

        void Build(MSBuildLogVerbosity logLevel, IList<ProjectBuildMessage> errors, IList<ProjectBuildMessage> warnings);
    }
}

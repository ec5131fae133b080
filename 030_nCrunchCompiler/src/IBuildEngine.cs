/*
 * Defines the contract for a build engine that plugs in as a module extension. Its members take
 * build XML and a project file path, let callers change global properties, items and assembly
 * references, then save or build the project and read back property values, imports, messages and
 * target output.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Compiler
{
	public interface IBuildEngine : IModuleExtension
	{
		FrameworkVersion BuildProcessFrameworkVersion { get; }
		void Initialise(BuildXml buildXml, FilePath projectFilePath);
		string ConfigFileName { get; }

		void SetGlobalProperty(string propertyName, string propertyValue);
		void RemoveProperties(string propertyName);
		void RemoveItems(string itemName);
		void AdjustAssemblyReferencesToAlignWithWorkspace(IList<FilePath> sdkAssemblyReferenceFilePaths);
		void Save(FilePath projectFilePath);
		/// <summary>
		/// Errors and warnings are not returned; the caller supplies both lists.
		/// </summary>
		void Build(bool verboseLogging, IList<ProjectBuildMessage> errors, IList<ProjectBuildMessage> warnings);
		IList<string> GetAllBuildPropertyValues(string buildPropertyName);
		void AddComponentReferences(IEnumerable<AssemblyReferenceFile> references);
		string GetBuildOutputText();

		/// <summary>
		/// Takes its own project file path, so it can query a project other than the one given to
		/// Initialise.
		/// </summary>
		BuildQueryOutput GetOutputFromTarget(FilePath projectFilePath, string targetName);
		void SetPreBuildTarget(string targetName);

		bool SupportsPerformanceMeasurement { get; }

		IList<string> GetImportedProjectList();

		IList<string> GetBuildMessages();
	}
}

/*
 * Wraps a single MSBuild Project loaded from rewritten project XML and offers edits, queries and
 * builds on it. Initialise must run first: it pins MSBuild's project-path properties to the
 * original project's location, writes the XML to projectFilePath and loads that file into a new
 * ProjectCollection, and every other member works on the loaded _project. Edits change the
 * in-memory project, which Save or GetOutputFromTarget write to disk. Build and
 * GetOutputFromTarget each attach a new logger, which GetBuildMessages then reads. Unload releases
 * the project from its collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Exceptions;
using Microsoft.Build.Framework;
using nCrunch.VSIntegration;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using DiskPath = nCrunch.Common.IO.DiskPath;
using ILogger = Microsoft.Build.Framework.ILogger;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using System.Reflection;
using System.Text;

namespace nCrunch.VSIntegration2010.MSBuildIntegration
{
    public class BuildableProject2010 : IBuildableProject
    {
        private Project _project;
        private ProjectCollection _projectCollection;
        private FilePath _projectFilePath;
        /// <summary>
        /// Holds the logger of the latest Build or GetOutputFromTarget call; each call replaces it.
        /// </summary>
        private MemoryBuildLogger _logger;

        public virtual void Initialise(BuildXml buildXml, FilePath projectFilePath, FilePath originalProjectFilePath, IDictionary<string, string> globalProperties, DirectoryPath msBuildDirectory)
        {
            // This must run before the Project is constructed, since the global properties are
            // read at load time. Clearing the Platform environment variable keeps it from reaching
            // evaluation as a property.
            forceInternalMSBuildPropertiesToOriginalProjectValues(originalProjectFilePath, globalProperties);
            Environment.SetEnvironmentVariable("Platform", null);

            if (buildXml.LikelyContainsStaticMethodCalls())
                buildXml.ReplaceBuiltInMSBuildPropertiesWithValues(projectFilePath);

            // The XML is written to disk with a byte-order mark that matches its encoding, UTF-16
            // or UTF-8, and MSBuild then loads it from that path.
            _projectFilePath = projectFilePath;

            if (buildXml.IsUTF16())
                _projectFilePath.WriteContent(System.Text.Encoding.Unicode.GetBytesWithPreamble(buildXml.Xml), false);
            else
                _projectFilePath.WriteContent(System.Text.Encoding.UTF8.GetBytesWithPreamble(buildXml.Xml), false);

            _projectCollection = new ProjectCollection();
            // Missing imports are ignored so that loading does not fail when a referenced targets
            // file is absent.
            _project = new Project(_projectFilePath.AbsolutePath, globalProperties, null, _projectCollection, ProjectLoadSettings.IgnoreMissingImports);
            // The loaded Project is held in _project and stays loaded in the collection until
            // Unload is called.
        }

        public void Unload()
        {
            _projectCollection.UnloadAllProjects();
        }

        public void Save(FilePath projectFilePath)
        {
            _project.Save(projectFilePath.AbsolutePath);
        }

        /// <summary>
        /// Hack to ensure that the project settings are as the project was originally formed.
        /// 
        /// By design, MSBuild will define project variables such as MSBuildProjectFileDirectory to values suitable for the scratch folder in
        /// which the build takes place. We need these variables to be aligned with the original project so that certain features such as post
        /// build copy happen as expected.
        /// </summary>
        private void forceInternalMSBuildPropertiesToOriginalProjectValues(FilePath projectFilePath, IDictionary<string, string> globalProperties)
        {
            // MSBuild keeps its reserved property names in an internal static set, read here
            // through reflection. If the type, field or set is not found, the method returns
            // without touching globalProperties. Removing names from the set changes it for every
            // later project in this process.
            var reservedNamesType = typeof(Project).Assembly.GetType("Microsoft.Build.Internal.ReservedPropertyNames");
            if (reservedNamesType == null)
                return;

            var setField = reservedNamesType.GetField("reservedProperties", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (setField == null)
                return;

            var nameSet = (HashSet<string>) setField.GetValue(null);

            if (nameSet == null)
                return;

            nameSet.Remove("MSBuildProjectDirectory");
            nameSet.Remove("MSBuildProjectDirectoryNoRoot");
            nameSet.Remove("MSBuildProjectExtension");
            nameSet.Remove("MSBuildProjectFile");
            nameSet.Remove("MSBuildProjectFullPath");
            nameSet.Remove("MSBuildProjectName");
            nameSet.Remove("MSBuildStartupDirectory");

            // Substring(3) strips the drive root, e.g. "C:\Work\Proj" gives "Work\Proj".
            var dirNoRoot = projectFilePath.Directory.AbsolutePath.Substring(3);
            // GetExtension returns no dot, so "Proj.csproj" gives ".csproj", the form MSBuild
            // uses.
            var extension = "." + projectFilePath.GetExtension();

            // MSBuildStartupDirectory is also set to the original project's directory, not the
            // current process directory.
            globalProperties["MSBuildProjectDirectory"] = projectFilePath.Directory.AbsolutePath;
            globalProperties["MSBuildProjectDirectoryNoRoot"] = dirNoRoot;
            globalProperties["MSBuildProjectExtension"] = extension;
            globalProperties["MSBuildProjectFile"] = projectFilePath.GetFileName();
            globalProperties["MSBuildProjectFullPath"] = projectFilePath.AbsolutePath;
            globalProperties["MSBuildProjectName"] = projectFilePath.GetExtensionlessFileName();
            globalProperties["MSBuildStartupDirectory"] = projectFilePath.Directory.AbsolutePath;
        }

        private void setGlobalProperty(string propertyName, string propertyValue)
        {
            _project.SetGlobalProperty(propertyName, propertyValue);
        }

        public void RemoveProperties(string propertyName)
        {
            // ToList takes a snapshot, so removing items does not disturb the enumeration. Names
            // match case-sensitively, and properties from imported files are left alone.
            foreach (var property in _project.AllEvaluatedProperties.ToList().Where(x => x.Name == propertyName && !x.IsImported))
                _project.RemoveProperty(property);
        }

        public void RemoveItems(string itemName)
        {
            foreach (var item in _project.AllEvaluatedItems.ToList().Where(x => x.ItemType == itemName && !x.IsImported))
                _project.RemoveItem(item);
        }

        /// <summary>
        /// Every non-imported Reference whose short assembly name matches an SDK path's file name,
        /// ignoring case, gets its hint path realigned; all others are removed. Two SDK paths with
        /// the same extensionless name make ToDictionary throw.
        /// </summary>
        public void AdjustAssemblyReferencesToAlignWithWorkspace(IList<FilePath> sdkAssemblyReferenceFilePaths)
        {
            var baseNameMap = sdkAssemblyReferenceFilePaths.ToDictionary(p => p.GetExtensionlessFileName(), p => p, StringComparer.CurrentCultureIgnoreCase);

            // This is a snapshot taken before the loop, because RemoveItem changes the project's
            // evaluated items.
            var allReferences = _project.AllEvaluatedItems.ToList();

            foreach (var item in allReferences)
            {
                if (item.ItemType != "Reference")
                    continue;

                if (item.IsImported)
                    continue;

                var shortName = AssemblyNameHelper.GetShortAssemblyName(item.EvaluatedInclude);

                var replacement = baseNameMap.TryGet(shortName);
                
                if (replacement != null)
                    alignReferenceHintPath(item, replacement);
                else
                    _project.RemoveItem(item);
            }
        }

        private void alignReferenceHintPath(ProjectItem item, FilePath sdkReferencePath)
        {
            var node = getHintPathNodeFromProjectItem(item);

            if (node == null)
                return;

            var existingNodeValue = node.Value;

            if (existingNodeValue == null)
                return;

            // Only relative-looking hint paths are rewritten: "..\lib\A.dll" and "\lib\A.dll" are
            // replaced, while "C:\lib\A.dll", "lib\A.dll" and "$(Libs)\A.dll" are kept. A missing
            // HintPath or a null value leaves the reference unchanged.
            if (existingNodeValue.Length > 1 &&
                existingNodeValue[1] != ':' &&
                (existingNodeValue[0] == '.' || existingNodeValue[0] == '\\'))
                node.Value = sdkReferencePath.AbsolutePath;
        }

        /// <summary>
        /// Returns the first metadata child named HintPath, ignoring case, or null if the item has
        /// none.
        /// </summary>
        private ProjectMetadataElement getHintPathNodeFromProjectItem(ProjectItem item)
        {
            foreach (ProjectMetadataElement child in item.Xml.Children.OfType<ProjectMetadataElement>())
            {
                if (child.Name.CompareCaseInsensitive("HintPath"))
                    return child;
            }
            return null;
        }

        /// <summary>
        /// An analyzer reference is added as an Analyzer item and, unless flagged as not declared,
        /// also as a Reference, so one file can yield both. Its metadata is attached only when it
        /// has properties.
        /// </summary>
        public void AddComponentReferences(IEnumerable<AssemblyReferenceFile> references)
        {
            foreach (var reference in references)
            {
                if (reference.IsAnalyzerReference)
                    _project.AddItem("Analyzer", reference.Path.AbsolutePath);

                if (!reference.IsNotDeclaredAsProjectReference)
                {
                    if (reference.Properties.Count > 0)
                        _project.AddItem("Reference", reference.Path.AbsolutePath, reference.Properties);
                    else
                        _project.AddItem("Reference", reference.Path.AbsolutePath);
                }
            }
        }

        public IList<string> GetBuildMessages()
        {
            return _logger.Messages;
        }

        /// <summary>
        /// The project is saved first so that the build reads the current in-memory edits. The
        /// target's message lines and error texts come back as arrays taken after the build
        /// finishes.
        /// </summary>
        public BuildQueryOutput GetOutputFromTarget(FilePath projectFilePath, string targetName, MSBuildLogVerbosity logLevel)
        {
            _project.Save(projectFilePath.AbsolutePath);

            // The cast from MSBuildLogVerbosity to LoggerVerbosity goes by numeric value, so the
            // two enums must keep matching member values.
            _logger = new MessageCapturingLogger
                      {
                          Verbosity = (LoggerVerbosity)logLevel
                      };

            _project.Build(targetName, new ILogger[] { _logger });

            // This cast holds because _logger was given a MessageCapturingLogger just above.
            var logger = (MessageCapturingLogger)_logger;

            return new BuildQueryOutput
                   {
                        Messages = logger.Messages.ToArray(),
                        Errors = logger.ErrorOutput.ToArray()
                   };
        }

        /// <summary>
        /// It is set as a global property, so it overrides any value the project file defines.
        /// </summary>
        public void SetPrepareForBuildDependsOn(string value)
        {
            setGlobalProperty("PrepareForBuildDependsOn", value);
        }

        public bool SupportsPerformanceMeasurement
        {
            get { return true; }
        }

        public IList<string> GetImportedProjectList()
        {
            return _project.Imports.Select(i => i.ImportedProject.FullPath).ToList();
        }

        /// <summary>
        /// Errors and warnings are appended to the caller's lists as the default targets build.
        /// </summary>
        public void Build(MSBuildLogVerbosity logLevel, IList<ProjectBuildMessage> errors, IList<ProjectBuildMessage> warnings)
        {
            _logger = new MemoryBuildLogger(_projectFilePath, errors, warnings)
                      {
                          Verbosity = (LoggerVerbosity)logLevel
                      };

            _project.Build(_logger);
        }

        public string GetEvaluatedPropertyValue(string propertyName)
        {
            // Returns the effective value of the property with this name, imported or not, or
            // null if there is none.
            return _project.GetProperty(propertyName)?.EvaluatedValue;
        }

        /// <summary>
        /// RawXml reflects the in-memory edits made through the other methods, not the file last
        /// written.
        /// </summary>
        public string GetXml()
        {
            return _project.Xml.RawXml;
        }

        public bool SupportsBeforeTargets()
        {
            return true;
        }
    }
}

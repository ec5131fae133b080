/*
 * Wraps the VS2008 MSBuild engine so that one project, loaded from XML text, can be edited in
 * memory, saved to disk and built. Initialise must run first, because it creates the engine and
 * project that every other member uses. Global properties set on the engine are copied onto the
 * project at the start of each build. Build and GetOutputFromTarget each register a new logger and
 * store it in a shared field, which GetBuildOutputText and GetBuildMessages read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Build.BuildEngine;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.VSIntegration;
using Microsoft.Build.Framework;

namespace nCrunch.VSIntegration2008.MSBuildIntegration
{
    /// <summary>
    /// Maps the interface requirements of the Solution aggregator to VS2008's Microsoft.Build.Engine
    /// </summary>
    public class BuildableProject : IBuildableProject
    {
        private Project buildProject;
        private Engine buildEngine;
        private MemoryBuildLogger buildOutputLogger;
        private string snapshotComponent;

        public FrameworkVersion BuildProcessFrameworkVersion
        {
            get { return FrameworkVersion.DotNet35; }
        }

        public string ConfigFileName
        {
            get { return "CrunchConfiguration.xml"; }
        }

        public void Initialise(string buildXml, string snapshotComponentName)
        {
            // Removes VisualStudioDir from this process's environment before the engine is
            // created.
            Environment.SetEnvironmentVariable("VisualStudioDir", null);
            snapshotComponent = snapshotComponentName;
            buildEngine = new Engine();
            buildProject = new Project(buildEngine);
            // With IgnoreMissingImports, imports whose files cannot be found do not stop the XML
            // from loading.
            buildProject.LoadXml(buildXml, ProjectLoadSettings.IgnoreMissingImports);
        }

        public string GetBuildOutputText()
        {
            // Before any build has registered a logger there is no output, so an empty string is
            // returned.
            if (buildOutputLogger == null)
                return "";

            return buildOutputLogger.GetBuildOutputText();
        }

        public IList<string> GetBuildMessages()
        {
            return buildOutputLogger.Messages;
        }

        public void SetGlobalProperty(string propertyName, string propertyValue)
        {
            buildEngine.GlobalProperties.SetProperty(propertyName, propertyValue);
        }

        public void RemoveProperties(string propertyName)
        {
            foreach (BuildPropertyGroup group in buildProject.PropertyGroups)
            {
                // Matches are copied to a list first so that the group is not changed while it is
                // being enumerated. Imported properties are skipped and stay in place.
                List<BuildProperty> removeProperties = group.Cast<BuildProperty>().Where(p => p.Name == propertyName && !p.IsImported).ToList();
                foreach (var item in removeProperties)
                    group.RemoveProperty(item);
            }
        }

        public void RemoveItems(string itemName)
        {
            foreach (BuildItemGroup group in buildProject.ItemGroups)
            {
                // Same pattern as RemoveProperties: the list is built first, and only items
                // declared in this project's own XML are removed.
                List<BuildItem> removeItems = group.Cast<BuildItem>().Where(i => i.Name == itemName && !i.IsImported).ToList();
                foreach(var item in removeItems)
                    group.RemoveItem(item);
            }
        }

        /// <summary>
        /// Execute the build process, return any errors that occur during the process
        /// </summary>
        public IList<CrunchCompilerError> Build(string projectFilePath, bool verboseLogging)
        {
            // Detailed verbosity is used when verboseLogging is true, otherwise Minimal.
            buildOutputLogger = new MemoryBuildLogger(snapshotComponent) { Verbosity = verboseLogging ? LoggerVerbosity.Detailed : LoggerVerbosity.Minimal };
            buildEngine.RegisterLogger(buildOutputLogger);

            // Copies the engine's global properties, including those from SetGlobalProperty and
            // SetPreBuildTarget, onto the project so that this build uses them.
            buildProject.GlobalProperties = buildEngine.GlobalProperties;

            // The project XML is written to projectFilePath before building, so the build runs
            // from that file.
            buildProject.Save(projectFilePath);
            buildProject.Build();

            // Returns the errors collected by the logger registered above.
            return buildOutputLogger.Errors;
        }

        public BuildQueryOutput GetOutputFromTarget(string projectFilePath, string targetName)
        {
            var logger = new MessageCapturingLogger {Verbosity = LoggerVerbosity.Minimal};
            // Storing the logger in the shared field lets GetBuildOutputText read this query's
            // output. The assignment compiles because MessageCapturingLogger is a
            // MemoryBuildLogger.
            buildOutputLogger = logger;

            buildEngine.RegisterLogger(buildOutputLogger);

            buildProject.GlobalProperties = buildEngine.GlobalProperties;

            buildProject.Save(projectFilePath);

            // Only the named target and its dependencies are run, not the default build.
            buildProject.Build(targetName);

            MessageCapturingLogger capturingLogger = (MessageCapturingLogger)buildOutputLogger;

            return new BuildQueryOutput
            {
                Messages = capturingLogger.MessageOutput.ToArray(),
                Errors = capturingLogger.ErrorOutput.ToArray()
            };
        }

        public void SetPreBuildTarget(string targetName)
        {
            // The name is appended with no separator. For example, "Prep" gives the value
            // "$(BeforeBuildTargets)Prep".
            SetGlobalProperty("BeforeBuildTargetsDependencyFile", "$(BeforeBuildTargets)" + targetName);
        }

        public bool SupportsPerformanceMeasurement
        {
            get { return false; }
        }

        public IList<string> GetImportedProjectList()
        {
            // Always returns an empty list.
            return new string[0];
        }

        public IList<string> GetAllBuildPropertyValues(string buildPropertyName)
        {
            BuildPropertyGroup propertyGroup;
            var buildAssemblies = new List<string>();

            // Unlike RemoveProperties, this also reads imported properties. Values are returned in
            // group order, and duplicates are kept.
            foreach (var propertyGroupEnumured in buildProject.PropertyGroups)
            {
                {
                    propertyGroup = (BuildPropertyGroup)propertyGroupEnumured;

                    foreach (BuildProperty property in propertyGroup)
                    {
                        if (property.Name == buildPropertyName)
                            buildAssemblies.Add(property.Value);
                    }
                }
            }

            return buildAssemblies;
        }

        public void AddComponentReferences(IEnumerable<BuildAssemblyReference> references)
        {
            // All references go into one new item group. Each reference becomes a "Reference" item
            // whose include is its path, and its Properties are copied on as metadata.
            var itemGroup = buildProject.AddNewItemGroup();

            foreach (BuildAssemblyReference reference in references)
            {
                BuildItem newItem = itemGroup.AddNewItem("Reference", reference.Path);
                foreach (var property in reference.Properties)
                    newItem.SetMetadata(property.Key, property.Value);
            }
        }
    }
}

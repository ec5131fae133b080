/*
 * Turns one project's build XML into zero or more snapshot components, one per resolved target
 * framework. Projects with the shproj or dcproj extension, and vcxproj files whose names start
 * with "_sfi_", produce nothing. Otherwise the XML is parsed, and a parse failure is kept and
 * handed to the loader instead of being thrown. For VS2017 and later IDEs, target frameworks are
 * resolved and packages restored. Each framework then has its config loaded under its own unique
 * name, is skipped if the user ignores it, and is built from a clone of the parsed XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Compiler;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.Settings;
using static nCrunch.TestExecution.Warnings;

namespace nCrunch.Client.ComponentLoader
{
    public class SnapshotComponentFactory : ISnapshotComponentFactory
    {
        /// <summary>
        /// Never returns null. The result is empty for skipped project kinds, and otherwise holds
        /// one component for each framework that is not ignored and for which the loader returned
        /// non-null.
        /// </summary>
        public SnapshotComponent[] CreateComponentsFromXml(FilePath projectFilePath, BuildXml projectXml, FilePath solutionFilePath, string[] additionalFilesToIncludeAtSolutionLevel, bool isLoadedFromFile, IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
        {
            if (projectFilePath.HasExtension("shproj") || projectFilePath.HasExtension("dcproj"))
                return new SnapshotComponent[0];

            if (projectFilePath.HasExtension(".vcxproj") && projectFilePath.GetFileName().StartsWith("_sfi_"))
                return new SnapshotComponent[0]; //Don't build 'Special File Instance' projects - they are confusing when they appear in the UI.

            var componentLoader = new SnapshotComponentLoader();
            var snapshotComponents = new List<SnapshotComponent>();

            var targetFrameworks = new string[0];
            ParsedBuildXml parsedBuildXml = null;
            Exception parseException = null;
            try
            {
                parsedBuildXml = new ParsedBuildXml(projectXml);
            }
            catch (Exception ex)
            {
                parseException = ex;
                Logger.LogLine("Unable to parse project XML for '" + projectFilePath + "'.  This is not necessarily an error as this project may be disabled by user settings.  Exception: " + ex);
                // A single null framework ensures one component is still attempted after a parse
                // failure. On VS2017 and later this array is replaced by resolution, and a null
                // parsedBuildXml then contributes no XML-derived frameworks.
                targetFrameworks = new string[1] {null};
            }

            var unsupportedTargetFrameworks = new List<string>();
            // Below VS2017, targetFrameworks stays empty, or holds one null after a parse failure,
            // so only one framework-less component is considered.
            if (ideDescriptor.IdeVersion >= IDEVersion.VS2017)
            {
                targetFrameworks = resolveComplexTargetFrameworks(projectFilePath, solutionFilePath, buildEngineId, parsedBuildXml, unsupportedTargetFrameworks, ideDescriptor);
            }

            // Example: ["net6.0"] sets preferred to "net6.0", then the array becomes [null], so
            // one component is named without a framework but loads with "net6.0". With
            // ["net6.0","net48"], preferred is null and each pass uses its own framework.
            var preferredTargetFramework = targetFrameworks.Length == 1 ? targetFrameworks[0] : null;

            if (targetFrameworks.Length <= 1)
                targetFrameworks = new string[1] { null }; //We still want to instantiate a component even if we don't find a target framework to process

            foreach (var targetFramework in targetFrameworks)
            {
                // The unique name includes the framework, so config, task settings and the ignore
                // flag are all per framework. The config must be ensured loaded before the
                // settings are read.
                var componentLocalName = new ComponentUniqueName(projectFilePath, solutionFilePath.Directory, targetFramework);
                ServiceLocator.Get<IClientSettingsBlock>().EnsureComponentConfigIsLoaded(componentLocalName, projectFilePath, targetFramework);
                var componentTaskSettings = ServiceLocator.Get<SettingsEngine>().GetComponentTaskSettings(componentLocalName);

                if (ServiceLocator.Get<ClientSettings>().IgnoreThisComponentCompletely.Get(componentLocalName))
                    continue;

                // Each component receives its own Clone result rather than the shared parsed XML.
                // This is null when parsing failed.
                var xmlForComponent = parsedBuildXml?.Clone();
                Logger.LogLine("XML in SnapshotComponentFactory for " + targetFramework + ":\r\n" + xmlForComponent?.Xml.Xml);

                var component = componentLoader.CreateComponentFromXml(projectFilePath, xmlForComponent, solutionFilePath, additionalFilesToIncludeAtSolutionLevel, isLoadedFromFile, ideDescriptor, buildEngineId, componentLocalName, componentTaskSettings, parseException, preferredTargetFramework ?? targetFramework, targetFramework);
                if (component == null)
                    continue;

                // Every created component carries the same warning listing the unsupported
                // frameworks, one per line.
                if (unsupportedTargetFrameworks.Count > 0)
                {
                    component.AddWarning(UnsupportedTargetFrameworks.Id, unsupportedTargetFrameworks.JoinAsStrings("\r\n"));
                }

                snapshotComponents.Add(component);
            }

            return snapshotComponents.ToArray();
        }

        /// <summary>
        /// Settings are read under a framework-less unique name because no framework is known yet.
        /// A custom TargetFramework property wins over TargetFrameworks, and either is used
        /// verbatim. Without one, frameworks come from the project XML, then from the nearest
        /// directory.build.props.
        /// </summary>
        private string[] resolveComplexTargetFrameworks(FilePath projectFilePath, FilePath solutionFilePath, BuildEngineId buildEngineId, ParsedBuildXml buildXml, List<string> unsupportedTargetFrameworks, IDEDescriptor ideDescriptor)
        {
            var knownTargetFrameworks = new List<string>();

            var componentLocalName = new ComponentUniqueName(projectFilePath, solutionFilePath.Directory, null);
            ServiceLocator.Get<IClientSettingsBlock>().EnsureComponentConfigIsLoaded(componentLocalName, projectFilePath, null);
            var componentTaskSettings = ServiceLocator.Get<SettingsEngine>().GetComponentTaskSettings(componentLocalName);

            var customBuildProperties = componentTaskSettings.Get(ServiceLocator.Get<CoreSettings>().CustomBuildProperties);
            var customTargetFrameworkProperty =
                   customBuildProperties.FirstOrDefault(property =>
                       property.VariableName.CompareCaseInsensitive("TargetFramework")) ??
                   customBuildProperties.FirstOrDefault(property =>
                       property.VariableName.CompareCaseInsensitive("TargetFrameworks"));

            // A property that is present but empty counts as absent, so the XML is used instead.
            if (customTargetFrameworkProperty == null || customTargetFrameworkProperty.Value.IsEmptyOrNull())
            {
                knownTargetFrameworks.AddRange(buildXml?.ParseTargetFrameworks() ?? new string[0]);

                if (knownTargetFrameworks.Count == 0)
                {
                    knownTargetFrameworks.AddRange(parseTargetFrameworksFromDirectoryProps(projectFilePath.Directory));
                }

                //These frameworks are a bit weird and require custom launch code that we haven't written yet.  Disable running tests on them for now
                foreach (var targetFramework in knownTargetFrameworks.ToArray())
                {
                    // Only XML-derived frameworks are filtered here. Custom property values pass
                    // through unchanged even with these suffixes.
                    if (targetFramework.EndsWith("-android") || targetFramework.EndsWith("-ios") ||
                        targetFramework.EndsWith("-maccatalyst"))
                    {
                        knownTargetFrameworks.Remove(targetFramework);
                        unsupportedTargetFrameworks.Add(targetFramework);
                    }
                }
            }
            else
            {
                // Split keeps empty entries: "net6.0;net48;" yields three, and the final filter
                // drops the empty last one.
                knownTargetFrameworks.AddRange(customTargetFrameworkProperty.Value.Split(';'));
            }

            // A '$' marks a value still depending on another build property, so resolution stops
            // with a UserException for every framework of the project.
            if (knownTargetFrameworks.Any(t => t.Contains("$")))
                throw new UserException("This project derives its target framework value indirectly using build properties.  This approach is currently not supported by NCrunch.  Please use the 'Custom Build Properties' NCrunch configuration setting to specify a target framework with a pre-determined value for your NCrunch builds.  For more information see https://docs.example/documentation/reference_project-configuration_custom-build-properties");

            // BuildSdk, when set, overrides the engine for the restore only. Reassigning the
            // parameter does not change the caller's buildEngineId.
            buildEngineId = componentTaskSettings.Get(ServiceLocator.Get<CoreSettings>().BuildSdk) ?? buildEngineId;
            // Restore runs before any component is created and regardless of how many frameworks
            // were found.
            ServiceLocator.Get<INugetRestoreMode>().RestorePackages(projectFilePath, buildEngineId, ideDescriptor);
            // Empty strings are removed while null entries are kept.
            return knownTargetFrameworks.Where(f => f == null || f.Length > 0).ToArray();
        }

        /// <summary>
        /// Starts at the project's directory and moves to each parent until Directory returns null.
        /// A props file that declares no frameworks does not stop the search. Returns an empty
        /// array when nothing is found.
        /// </summary>
        private string[] parseTargetFrameworksFromDirectoryProps(DirectoryPath directory)
        {
            do
            {
                var directoryProps = directory.GetFile("directory.build.props");
                if (directoryProps.Exists())
                {
                    var buildXml = new BuildXml(directoryProps.ReadContentAsString(), null);
                    var targetFrameworks = new ParsedBuildXml(buildXml).ParseTargetFrameworks();
                    if (targetFrameworks.Length > 0)
                    {
                        return targetFrameworks;
                    }
                }

                directory = directory.Directory;
            } while (directory != null);

            return new string[0];
        }
    }
}

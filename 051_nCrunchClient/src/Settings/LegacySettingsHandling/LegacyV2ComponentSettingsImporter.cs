/*
 * Imports project-level settings from a legacy XML file found from a project file path, filling
 * the inherited Settings dictionary the same way as the client importer. TryImportSettings picks
 * which file to read, and loadConfigurationFromXml reads build, test and workspace options through
 * the base-class helpers. The ignored-test list is deserialized element by element into test
 * selectors, then converted so that old regex ignores become fixture or all-tests selectors. Any
 * failure in reading or parsing is logged and reported as a global error.
 */
using System.Runtime.Serialization;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.Configuration;
using nCrunch.Core.Configuration.IgnoredTestSelectors;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.InlineModules;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using System.Collections.Generic;
using System;
using System.Linq;

namespace nCrunch.Client.Settings.LegacySettingsHandling
{
    public class LegacyV2ComponentSettingsImporter : LegacyV2SettingsImporter
    {
        public void TryImportSettings(FilePath projectFilePath)
        {
            Settings = new Dictionary<ISetting, object>();
            try
            {
                // The v2 file is tried first and the older extension only when it is absent, so at
                // most one file is read. The path is assigned inside the try so the error message
                // names the last path tried.
                _legacyConfigFile = projectFilePath.ChangeExtension("v2.ncrunchproject");
                if (_legacyConfigFile.Exists())
                {
                    loadConfigurationFromXml(XDocument.Parse(_legacyConfigFile.ReadContentAsString()));
                }
                else
                {
                    _legacyConfigFile = projectFilePath.ChangeExtension("ncrunchproject");
                    if (_legacyConfigFile.Exists())
                    {
                        loadConfigurationFromXml(XDocument.Parse(_legacyConfigFile.ReadContentAsString()));
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the client importer, entries stored before the failure remain in Settings.
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
                ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError("Unable to import settings from a legacy solution config file", "NCrunch attempted to import settings from the legacy configuration file at '" + _legacyConfigFile + "', but this failed due to an error.\r\n\r\nAll settings that would have been loaded from this file have been reverted to their default values.", true));
            }
        }

        private void loadConfigurationFromXml(XDocument document)
        {
            var clientSettings = ServiceLocator.TryGet<ClientSettings>();
            if (clientSettings == null)
                return;

            var coreSettings = ServiceLocator.TryGet<CoreSettings>();
            if (coreSettings == null)
                return;

            // Each scalar below is stored only when its element has text, parses and differs from
            // the default. The code contracts and code analysis settings come from static members
            // rather than the resolved setting sets.
            tryLoadStringValueFromXml(clientSettings.BuildPriority, document, "BuildPriority");
            tryLoadStringValueFromXml(coreSettings.CopyReferencedAssembliesToWorkspace, document, "CopyReferencedAssembliesToWorkspace");
            tryLoadStringValueFromXml(coreSettings.ConsiderInconclusiveTestsAsPassing, document, "ConsiderInconclusiveTestsAsPassing");
            tryLoadStringValueFromXml(coreSettings.PreloadReferencedAssemblies, document, "PreloadReferencedAssemblies");
            tryLoadStringValueFromXml(CodeContractsModule.AllowDynamicCodeContractChecking, document, "AllowDynamicCodeContractChecking");
            tryLoadStringValueFromXml(CodeContractsModule.AllowStaticCodeContractChecking, document, "AllowStaticCodeContractChecking");
            tryLoadStringValueFromXml(CodeAnalysisModule.AllowCodeAnalysis, document, "AllowCodeAnalysis");
            tryLoadStringValueFromXml(clientSettings.IgnoreThisComponentCompletely, document, "IgnoreThisComponentCompletely");
            tryLoadStringValueFromXml(coreSettings.RunPreBuildEvents, document, "RunPreBuildEvents");
            tryLoadStringValueFromXml(coreSettings.RunPostBuildEvents, document, "RunPostBuildEvents");
            // The legacy element name "InstrumentAssembly" maps to a setting with a different
            // name.
            tryLoadStringValueFromXml(coreSettings.InstrumentOutputAssembly, document, "InstrumentAssembly");
            tryLoadStringValueFromXml(coreSettings.PreventSigningOfAssembly, document, "PreventSigningOfAssembly");
            tryLoadStringValueFromXml(coreSettings.AnalyseExecutionTimes, document, "AnalyseExecutionTimes");
            tryLoadStringValueFromXml(coreSettings.DetectStackOverflow, document, "DetectStackOverflow");
            tryLoadStringValueFromXml(coreSettings.IncludeStaticReferencesInWorkspace, document, "IncludeStaticReferencesInWorkspace");
            tryLoadStringValueFromXml(coreSettings.DefaultTestTimeout, document, "DefaultTestTimeout");
            tryLoadStringValueFromXml(coreSettings.UseBuildConfiguration, document, "UseBuildConfiguration");
            tryLoadStringValueFromXml(coreSettings.UseBuildPlatform, document, "UseBuildPlatform");
            tryLoadStringValueFromXml(coreSettings.ProxyProcessPath, document, "ProxyProcessPath");
            tryLoadStringValueFromXml(coreSettings.UseCPUArchitecture, document, "UseCPUArchitecture");
            tryLoadStringValueFromXml(coreSettings.BuildProcessArchitecture, document, "BuildProcessArchitecture");
            // Resolved by identifier at run time and skipped when the settings engine cannot
            // resolve it. An empty element is still passed to the parser here.
            tryLoadLegacySettingValueFromXml("MSTestThreadApartmentState", document, "MSTestThreadApartmentState");

            // Unlike the other entries, this one is always stored, as an empty array when the
            // element is missing, so a completed load always leaves an ignored-tests entry.
            Settings[clientSettings.IgnoredTests] = readIgnoredTests(document);

            var additionalFilesToInclude = readStringArray(document, "AdditionalFilesToInclude");
            if (additionalFilesToInclude != null && additionalFilesToInclude.Length > 0)
            {
                Settings[clientSettings.AdditionalFilesToIncludeForProject] = new AdditionalFilesToInclude(additionalFilesToInclude);
            }

            // This raw string array is replaced a few lines below by an
            // ImplicitProjectDependencies value. Both steps use the same non-empty check, so the
            // later assignment always wins when the element has content.
            tryLoadStringArrayFromXml(clientSettings.ImplicitProjectDependencyPathsRelativeToSolutionDirectory, document, "ImplicitProjectDependencyPathsRelativeToSolutionDirectory");
            // The client importer reads the same element name into the global warnings setting;
            // here it goes to the component-level one.
            tryLoadStringArrayFromXml(clientSettings.HiddenComponentWarnings, document, "HiddenWarnings");
            tryLoadStringArrayFromXml(clientSettings.RequiredCapabilities, document, "RequiredCapabilities");

            var implicitProjectDependencyPathsRelativeToSolutionDirectory = readStringArray(document, "ImplicitProjectDependencyPathsRelativeToSolutionDirectory");
            if (implicitProjectDependencyPathsRelativeToSolutionDirectory != null && implicitProjectDependencyPathsRelativeToSolutionDirectory.Length > 0)
            {
                Settings[clientSettings.ImplicitProjectDependencyPathsRelativeToSolutionDirectory] = new ImplicitProjectDependencies(implicitProjectDependencyPathsRelativeToSolutionDirectory);
            }

            // Patterns are ';'-separated, and entries that FileSpec.FromString turns into null are
            // dropped. Nothing is stored when none remain.
            var filesExcludedFromAutoBuild = readStringArray(document, "FilesExcludedFromAutoBuild")
                .Select(FileSpec.FromString)
                .WhereNotNull()
                .ToArray();

            if (filesExcludedFromAutoBuild.Length > 0)
                Settings[clientSettings.FilesExcludedFromAutoBuild] = filesExcludedFromAutoBuild;
        }

        /// <summary>
        /// Children of IgnoredTests are read in document order. An element whose name matches no
        /// known selector throws a SerializationException that aborts the whole load.
        /// </summary>
        protected static ITestSelector[] readIgnoredTests(XDocument document)
        {
            var ignoredTestsElement = document.Root.Element("IgnoredTests");
            if (ignoredTestsElement is null)
                return Array.Empty<ITestSelector>();

            var ignoredTests = new List<ITestSelector>();
            ignoredTestsElement.Elements()
                .Do(x => ignoredTests.Add(deserializeTestSelector(x)));

            return ConvertLegacyTestSelectors(ignoredTests.ToArray());
        }

        /// <summary>
        /// Builds a new array in input order. Selectors that are not regex selectors, and regex
        /// selectors that match neither rule below, are copied through unchanged.
        /// </summary>
        public static ITestSelector[] ConvertLegacyTestSelectors(IList<ITestSelector> legacySelectors)
        {
            var deserializedIgnoredTestList = new List<ITestSelector>(legacySelectors.Count);

            foreach (var ignoredTestSelector in legacySelectors)
            {
                // The client may have defined these tests ignores in a version of NCrunch that didn't officially support these selectors.
                // This client will have defined regular expressions that need to be converted to the new selectors.

                if (ignoredTestSelector is RegexTestSelector regexTestSelector)
                {
                    var regularExpression = regexTestSelector.RegularExpression;
                    // Only the exact text ".*" maps to all tests; a pattern such as "^.*$" stays a
                    // regex selector.
                    if (regularExpression == ".*")
                    {
                        deserializedIgnoredTestList.Add(new AllTestsSelector());
                    }
                    else if (regularExpression.EndsWith(@"\..*"))
                    {
                        // Dropping the last three characters removes ".*" and the dot of the
                        // escaped separator, and the Replace then clears the remaining
                        // backslashes. For example, "MyNs\.MyFixture\..*" becomes
                        // "MyNs\.MyFixture\" and then "MyNs.MyFixture".
                        deserializedIgnoredTestList.Add(new FixtureTestSelector
                        {
                            FixtureName = regularExpression.Substring(0, regularExpression.Length - 3).Replace(@"\", "")
                        });
                    }
                    else
                    {
                        deserializedIgnoredTestList.Add(ignoredTestSelector);
                    }
                }
                else
                {
                    deserializedIgnoredTestList.Add(ignoredTestSelector);
                }
            }

            return deserializedIgnoredTestList.ToArray();
        }

        /// <summary>
        /// The element's local name is compared with each selector class's name. The string
        /// converts to an XName with no namespace, so an element in an XML namespace matches
        /// nothing and throws.
        /// </summary>
        private static ITestSelector deserializeTestSelector(XElement element)
        {
            if (element.Name == typeof(NamedTestSelector).Name)
                return NamedTestSelector.DeserializeFromXml(element);
            if (element.Name == typeof(FixtureTestSelector).Name)
                return FixtureTestSelector.DeserializeFromXml(element);
            if (element.Name == typeof(RegexTestSelector).Name)
                return RegexTestSelector.DeserializeFromXml(element);
            if (element.Name == typeof(AllTestsSelector).Name)
                return AllTestsSelector.DeserializeFromXml(element);
            if (element.Name == typeof(StartsWithTestSelector).Name)
                return StartsWithTestSelector.DeserializeFromXml(element);
            if (element.Name == typeof(NamespaceTestSelector).Name)
                return NamespaceTestSelector.DeserializeFromXml(element);

            throw new SerializationException("Unknown test selector: " + element.Name);
        }
    }
}

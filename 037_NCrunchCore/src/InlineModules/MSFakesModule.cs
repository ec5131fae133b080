/*
 * Makes tests in projects that use Microsoft Fakes run under the Fakes isolation profiler. When a
 * component loads, the extension reads the project's Fakes and FakesConfigurations item lists,
 * adds those files as content members, keeps the Fakes paths and subscribes to two core events.
 * After each successful build, ProcessBuildOutput has MSFakesCollectionPlanBuilder write a
 * collection plan XML. The plan lists every faked assembly with the type names taken from its
 * matching .fakesconfig file. When a test process is prepared later, that plan must already exist.
 * Its path and a toolset-specific profiler CLSID are then passed to the process as CLR profiling
 * environment variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.ProcessManagement;
using nCrunch.TestExecution;
using Logger = nCrunch.Common.Logging.Logger;

namespace nCrunch.Core.InlineModules
{
    /// <summary>
    /// Registers the single nested extension type both for serialization and as a module extension.
    /// </summary>
    public class MSFakesModule : IInlineModule
    {
        public IList<Type> GetTypesRequiredForSerialization()
        {
            return new[] { typeof(MSFakesExtension) };
        }

        public IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new[] { ModuleExtensionReference.Create<MSFakesExtension>() };
        }

        [Serializable]
        public class MSFakesExtension : SnapshotComponentEventHandler, ISnapshotComponentExtension
        {
            [Serializable]
            private class MSFakesLoadTimeQuery : ILoadTimeQueryDeclaration
            {
                /// <summary>
                /// Filled by the load-time query from the project's Fakes items;
                /// ProcessLoadedComponent treats an empty array as a project without Fakes.
                /// </summary>
                public string[] FakesFiles { get; private set; }

                /// <summary>
                /// Filled from the FakesConfigurations items and used only to add content members;
                /// it is never passed to the plan builder.
                /// </summary>
                public string[] FakesConfigurationFiles { get; private set; }

                /// <summary>
                /// Each element binds a query name to a property setter, so the evaluated results
                /// land on this object and are read back from LoadTimeQueryResults.
                /// </summary>
                public IList<IBuildQueryElement> GetLoadTimeQueryElements()
                {
                    return new IBuildQueryElement[]
                    {
                        new MultiQueryElement(result => FakesFiles = result, "Fakes"),
                        new MultiQueryElement(result => FakesConfigurationFiles = result, "FakesConfigurations")
                    };
                }
            }

            /// <summary>
            /// Project-relative paths of the Fakes files, set in ProcessLoadedComponent and handed
            /// to the plan builder so it knows which content members to parse; it is not assigned
            /// when the project has no Fakes files.
            /// </summary>
            private HashSet<FilePath> _fakesFiles;

            /// <summary>
            /// Exposes the handler methods through the base event-handler type;
            /// ProcessLoadedComponent also subscribes the same methods directly.
            /// </summary>
            public override CoreSnapshotComponentEventSet.OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate PrepareRuntimeEnvironmentProcessLoadParametersHandler
            {
                get { return PrepareRuntimeEnvironmentProcessLoadParameters; }
            }

            public override CoreSnapshotComponentEventSet.OnProcessBuildOutputDelegate ProcessBuildOutputHandler
            {
                get { return ProcessBuildOutput; }
            }

            public ModuleTypeReference GetLoadTimeQueryDeclaration()
            {
                return new ModuleTypeReference(typeof(MSFakesLoadTimeQuery));
            }

            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                // Single throws unless exactly one MSFakesLoadTimeQuery result is present, so the
                // declaration from GetLoadTimeQueryDeclaration must have been evaluated for this
                // component.
                var templateSwapTimeQuery = analysisResult.LoadTimeQueryResults.OfType<MSFakesLoadTimeQuery>().Single();

                // Without Fakes files the component gets no extra members and no event
                // subscriptions, so no plan is built and no profiler variables are set.
                if (!templateSwapTimeQuery.FakesFiles.Any())
                    return;

                // The HashSet drops duplicate paths, so each file becomes one content member, and
                // it lets the plan builder test membership by path.
                _fakesFiles = componentManipulator.GetFilePathsRelativeToProjectDirectory(templateSwapTimeQuery.FakesFiles).ToHashSet();

                foreach (var fakesFile in _fakesFiles)
                {
                    componentManipulator.AddComponentMember(new ContentMember(componentManipulator.GetMemberId(fakesFile), fakesFile));
                }

                // Configuration files are added as members in the same way but are not kept in a
                // field.
                foreach (var fakesConfigurationFile in componentManipulator.GetFilePathsRelativeToProjectDirectory(templateSwapTimeQuery.FakesConfigurationFiles).ToHashSet())
                {
                    componentManipulator.AddComponentMember(new ContentMember(componentManipulator.GetMemberId(fakesConfigurationFile), fakesConfigurationFile));
                }
                
                // Subscribing only here limits both handlers to components that use Fakes;
                // ProcessBuildOutput writes the plan that
                // PrepareRuntimeEnvironmentProcessLoadParameters later checks for.
                component.CoreEvents.OnPrepareRuntimeEnvironmentProcessLoadParameters += PrepareRuntimeEnvironmentProcessLoadParameters;
                component.CoreEvents.OnProcessBuildOutput += ProcessBuildOutput;
            }
            
            public void PrepareRuntimeEnvironmentProcessLoadParameters(SnapshotComponent component, FlattenedComponentDependencies componentsInProcess, ProcessLoadParameters processLoadParameters)
            {
                // The path is fixed per component, so this looks for the same file
                // ProcessBuildOutput writes after a successful build.
                var collectionPlanFilePath = MSFakesCollectionPlanBuilder.GetFakesCollectionPlanFilePath(component);

                // With no plan file the process is started without the profiler.
                if (!collectionPlanFilePath.Exists())
                    return;

                var clsid = getCLSIDOfMSFakesProfilerForComponent(component);

                // A toolset with no known CLSID likewise leaves the process unprofiled.
                if (clsid == null)
                    return;

                // COR_ENABLE_PROFILING and COR_PROFILER make the CLR load the profiler with that
                // CLSID, and VSLOGGER_CPLAN carries the plan's absolute path.
                processLoadParameters
                    .WithEnvironmentVariable("VSTS_PROFILER_NOT_CLEAR_ENVVARS", "1")
                    .WithEnvironmentVariable("COR_ENABLE_PROFILING", "1")
                    .WithEnvironmentVariable("_NO_DEBUG_HEAP", "1")
                    .WithEnvironmentVariable("COR_PROFILER", clsid)
                    .WithEnvironmentVariable("VSLOGGER_CPLAN", collectionPlanFilePath.AbsolutePath);

                // IsVsBuildSystem is nullable and compared with true, and a null IdeVersion fails
                // the >= test, so both must be known here; a VS2019 build, for example, also gets
                // the IntelliTrace folder under that version's install path.
                if (component.BuildEngineId.IsVsBuildSystem == true && component.BuildEngineId.IdeVersion >= IDEVersion.VS2017) {
                    processLoadParameters.WithEnvironmentVariable("INTELLITRACE_PROFILER_DIRECTORY", ServiceLocator.Get<IVsInstallationFinder>().GetVSInstallPath(component.BuildEngineId.IdeVersion.Value) + "\\Common7\\IDE\\CommonExtensions\\Microsoft\\IntelliTrace");
                }
            }

            /// <summary>
            /// Maps the toolset inferred from the IDE descriptor to a fixed profiler CLSID; VS2017,
            /// VS2019 and VS2022 share one value, and any other version returns null.
            /// </summary>
            string getCLSIDOfMSFakesProfilerForComponent(SnapshotComponent component)
            {
                switch (component.IdeDescriptor.InferVsToolsetInEnvironment())
                {
                    case IDEVersion.VS2012:
                        return "{B19F184A-CC62-4137-9A6F-AF0F91730165}";
                    case IDEVersion.VS2013:
                        return "{44250666-1751-4368-A29C-31CAF4CCF3F5}";
                    case IDEVersion.VS2015:
                        return "{9999995d-2cbb-4893-be09-fce80abc7564}";
                    case IDEVersion.VS2017:
                    case IDEVersion.VS2019:
                    case IDEVersion.VS2022:
                        return "{9317AE81-BCD8-47B7-AAA1-A28062E41C71}";
                    default:
                        return null;
                }
            }

            public void ProcessBuildOutput(SnapshotComponent component, BuildOutput buildOutput)
            {
                // Plans are written only for builds that compiled.
                if (buildOutput.CompileHasFailed)
                    return;

                var planBuilder = new MSFakesCollectionPlanBuilder();

                // The plan is rebuilt after every successful build, and its creation is timed as a
                // named performance activity.
                PerfTracker.Current.TrackActivity("Prepare MS Fakes collection plan", () => planBuilder.CreateCollectionPlanFileForBuiltComponent(component, _fakesFiles));
            }
        }

    }

    /// <summary>
    /// Writes the collection plan as hand-built XML text; GetFakesCollectionPlanFilePath gives the
    /// one path used both for writing and by runtime preparation.
    /// </summary>
    public class MSFakesCollectionPlanBuilder
    {
        private void createCollectionPlanFile(
            SnapshotComponent builtComponent,
            FilePath expectedFilePath, HashSet<FilePath> fakesFiles)
        {
            var content = new StringBuilder();

            // Log folder for the profiler, created before its absolute path is embedded in
            // LogFileDirectory.
            var plansDirectory = builtComponent.LocalBuildOutput.Workspace.Path.GetDirectory("_msfakeslogs");
            plansDirectory.EnsureExists();

            content.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>
<CollectionPlan xmlns=""urn:schemas-microsoft-com:visualstudio:tracelog"" LaunchType=""Test"">
  <StartupInfo>
    <LogFileDirectory useDefault=""false"">" + plansDirectory.AbsolutePath + @"</LogFileDirectory>
    <DeleteLogOnExit>true</DeleteLogOnExit>
    <DeleteLogOnClose>true</DeleteLogOnClose>
  </StartupInfo>
  <UnitTestIsolationInstrumentation enabled=""true"">
    <ModuleList isExclusionList=""false"">
");

            // Collects type names per assembly name; repeated Add calls under one key build up
            // that key's list, which writeModuleInfo reads as an IList.
            var allClassLists = new ListDictionary<string, string>();

            // Only content members whose path is one of the Fakes files are read, using the
            // member's physical copy in the workspace looked up by member id.
            foreach (var assemblyMember in builtComponent.Members.OfType<ContentMember>().Where(c => fakesFiles.Contains(c.FilePath)))
            {
                // Each child of the root named Assembly describes one faked assembly.
                foreach (var assemblyNameAttribute in XDocument
                    .Parse(builtComponent.LocalBuildOutput.Workspace.MembersBySnapshotComponentMemberId[assemblyMember.Id].PhysicalFilePath.ReadContentAsString(Encoding.UTF8))
                    .Root.Elements()
                    .Where(n => n.Name.LocalName == "Assembly").ToList()
                    .OrderBy(a => a.Name.LocalName))
                {
                    if (assemblyNameAttribute != null)
                        loadClassListDataForFakesAssembly(builtComponent, assemblyNameAttribute, allClassLists);
                }
            }

            // Sorting once by assembly name and reusing the array keeps ModuleList and ModuleInfos
            // in the same order.
            var allClassListNames = allClassLists.OrderBy(n => n.Key).ToArray();

            foreach (var classLists in allClassListNames)
            {
                content.Append("      <Name>" + classLists.Key + @"</Name>
");
            }

            content.Append(@"    </ModuleList>
    <ModuleInfos>
");

            foreach (var classList in allClassListNames)
            {
                writeModuleInfo(content, classList);
            }

            content.Append(@"    </ModuleInfos>
    <ProcessList isExclusionList=""true"" />
  </UnitTestIsolationInstrumentation>
</CollectionPlan>");

            // UTF8Encoding(false) writes the file without a byte order mark, as the utf-8 header
            // declares.
            expectedFilePath.WriteContent(content.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Emits one module block: the assembly name as ModuleName and every type name in the order
        /// the .fakesconfig lines were read.
        /// </summary>
        private static void writeModuleInfo(StringBuilder content, KeyValuePair<string, IList<string>> classListKeyValuePair)
        {
            content.Append(@"      <UnitTestIsolationInstrumentationModuleInfo>
");
            content.Append(@"        <ModuleName>" + classListKeyValuePair.Key + @"</ModuleName>
");
            content.Append(@"        <TypeList isExclusionList=""false"">
");
            foreach (var type in classListKeyValuePair.Value)
            {
                content.Append(@"          <Name>" + type + @"</Name>
");
            }
            content.Append(@"        </TypeList>
");
            content.Append(@"      </UnitTestIsolationInstrumentationModuleInfo>
");
        }

        /// <summary>
        /// Finds the .fakesconfig for one Assembly element and adds each non-empty line as a type
        /// name under the assembly's Name.
        /// </summary>
        private static void loadClassListDataForFakesAssembly(SnapshotComponent builtComponent, XElement assemblyNameAttribute, ListDictionary<string, string> classListsByAssemblyName)
        {
            var assemblyVersion = assemblyNameAttribute.Attribute("Version");
            var assemblyMSFakesVersionString = assemblyVersion == null ? string.Empty : assemblyVersion.Value + ".";

            // Name is required; a missing attribute throws here.
            var assemblyName = assemblyNameAttribute.Attribute("Name").Value;

            var fakesConfigFile = builtComponent.LocalBuildOutput.Workspace.ReferencedAssemblyStorageDirectory.GetFile(assemblyName + "." + assemblyMSFakesVersionString + "Fakes.fakesconfig", false);

            // Falls back to the FakesAssemblies folder under the project base directory; if that
            // folder is unknown or absent, the first path stays and fails the check below.
            if (!fakesConfigFile.Exists())
            {
                var baseProjectDirectory = builtComponent.LocalBuildOutput.Workspace.ProjectBaseDirectory?.GetDirectory("FakesAssemblies");

                if (baseProjectDirectory != null && baseProjectDirectory.Exists())
                {
                    fakesConfigFile = baseProjectDirectory.GetFile(assemblyName + "." + assemblyMSFakesVersionString + "Fakes.fakesconfig", false);
                }
            }

            if (fakesConfigFile.Exists())
            {
                Logger.LogLine("Loading collection plan module data from MS Fakes file: " + fakesConfigFile);

                var contentLines = fakesConfigFile.ReadContentAsString(Encoding.UTF8).SplitByLineEndings();

                foreach (var classListLine in contentLines)
                {
                    // Blank lines, such as one left by a trailing line ending, are skipped.
                    if (classListLine.Length > 0)
                        classListsByAssemblyName.Add(assemblyName, classListLine);
                }
            }
            else
            {
                // A missing file is logged as an error but does not stop the plan; this assembly
                // simply contributes no type names.
                ServiceLocator.Get<IErrorHandler>().LogError("MS Fakes configuration file for assembly '" + assemblyName + "' was not found.  Module information will be unavailable in generated collection plan file");
            }
        }

        /// <summary>
        /// One fixed file name in the referenced assembly storage directory, so the writer and the
        /// runtime check agree on the location.
        /// </summary>
        public static FilePath GetFakesCollectionPlanFilePath(SnapshotComponent builtComponent)
        {
            return builtComponent.LocalBuildOutput.Workspace.ReferencedAssemblyStorageDirectory.GetFile("MSFakesCollectionPlan.xml", false);
        }

        /// <summary>
        /// Logs the target path, then writes the plan for the given Fakes files.
        /// </summary>
        public void CreateCollectionPlanFileForBuiltComponent(SnapshotComponent builtComponent, HashSet<FilePath> fakesFiles)
        {
            var expectedFilePath = GetFakesCollectionPlanFilePath(builtComponent);

            Logger.LogLine("Constructing MS Fakes collection plan at " + expectedFilePath);

            createCollectionPlanFile(builtComponent, expectedFilePath, fakesFiles);
        }
    }
}

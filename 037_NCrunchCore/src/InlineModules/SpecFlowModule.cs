/*
 * Adapts components that reference TechTalk.SpecFlow. It sets an environment variable for their
 * test processes and imports TechTalk.SpecFlow.targets from a tools folder two levels above the
 * referenced assembly. Non-SDK references get the import at load time, and the tools files are
 * added as content members. SDK references get the import per build in PrepareProjectForBuild.
 * Both event methods are subscribed for every matching component, and the opposite SDK checks in
 * the two paths keep the import from being added twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Core.InlineModules
{
    public class SpecFlowModule : IInlineModule
    {
        public IList<Type> GetTypesRequiredForSerialization()
        {
            return new Type[] { typeof(SpecFlowExtension) };
        }

        public IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new[] { ModuleExtensionReference.Create<SpecFlowExtension>() };
        }

        [Serializable]
        public class SpecFlowExtension : SnapshotComponentEventHandler, ISnapshotComponentExtension
        {
            /// <summary>
            /// Exposes the same method that ProcessLoadedComponent subscribes on matching
            /// components.
            /// </summary>
            public override BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate PrepareProjectForBuildHandler => PrepareProjectForBuild;

            public override CoreSnapshotComponentEventSet.OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate PrepareRuntimeEnvironmentProcessLoadParametersHandler => PrepareRuntimeEnvironmentProcessLoadParameters;

            public ModuleTypeReference GetLoadTimeQueryDeclaration()
            {
                return null;
            }

            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                var specFlowAssembly = component.AssemblyReferences.FirstOrDefault(r => r.File.Path.HasSameExtensionlessFileName("TechTalk.SpecFlow"));

                if (specFlowAssembly == null)
                    return;

                component.CoreEvents.OnPrepareRuntimeEnvironmentProcessLoadParameters += PrepareRuntimeEnvironmentProcessLoadParameters;
                component.BuildTimeEvents.OnPrepareProjectForBuild += PrepareProjectForBuild;

                // Returning here leaves SDK references to PrepareProjectForBuild, which acts only
                // when IsSDKReference is true.
                if (specFlowAssembly.File.IsSDKReference)
                    return;

                addSpecFlowDependencies(component, specFlowAssembly, componentManipulator);
            }

            private void addSpecFlowDependencies(SnapshotComponent component, AssemblyReference specFlowAssembly, ComponentLoadTimeManipulator componentManipulator)
            {
                // For an assembly at pkg/lib/net45/TechTalk.SpecFlow.dll this resolves to
                // pkg/tools. If that folder is absent, the component is left unchanged.
                var toolsPath = specFlowAssembly.File.Path.Directory.GetDirectory("..\\..\\tools");
                if (!toolsPath.Exists())
                    return;

                var specFlowTargetsFile = toolsPath.GetFile("TechTalk.SpecFlow.targets", false);

                // The import is written relative to the project file's directory, unlike the
                // build-time path, which uses the absolute path.
                var targetsFileRelativePath = specFlowTargetsFile.MakeRelativeTo(component.ProjFilePath.Directory);

                component.BuildXml.AddImport(targetsFileRelativePath);
                Logger.LogLine("Introduced new project import for SpecFlow feature generation using targets file: " + targetsFileRelativePath);

                // Each file in the tools folder becomes a ContentMember, with its Id taken from
                // the manipulator.
                foreach (var supportFile in toolsPath.GetFiles(null))
                {
                    var memberId = componentManipulator.GetMemberId(supportFile);
                    componentManipulator.AddComponentMember(new ContentMember(memberId, supportFile));
                }
            }

            public void PrepareRuntimeEnvironmentProcessLoadParameters(SnapshotComponent component, FlattenedComponentDependencies componentsInProcess, ProcessLoadParameters processLoadParameters)
            {
                // Sets SPECFLOW_DISABLE_PARALLEL to "1" in the process load parameters passed in.
                processLoadParameters.WithEnvironmentVariable("SPECFLOW_DISABLE_PARALLEL", "1");
            }

            /// <summary>
            /// Runs on each build of a matching component. Non-SDK references return early because
            /// their import was already added at load time.
            /// </summary>
            public void PrepareProjectForBuild(ComponentBuildParameters buildParameters, BuildXml buildXml, Dictionary<string, string> buildProperties, BuildOutput buildOutput)
            {
                var specFlowAssembly = buildParameters.AssemblyReferences.FirstOrDefault(r => r.Path.HasSameExtensionlessFileName("TechTalk.SpecFlow"));
                if (specFlowAssembly is null)
                    return;

                if (!specFlowAssembly.IsSDKReference)
                    return;

                var toolsPath = specFlowAssembly.Path.Directory.GetDirectory("..\\..\\tools");
                if (!toolsPath.Exists())
                    return;

                var specFlowTargetsPath = toolsPath.GetFile("TechTalk.SpecFlow.targets", false).AbsolutePath;
                buildXml.AddImport(specFlowTargetsPath);
                Logger.LogLine("Introduced new project import for SpecFlow feature generation using targets file: " + specFlowTargetsPath);
            }
        }
    }
}

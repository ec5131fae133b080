/*
 * Disables the _XunitValidateBuild target in builds of any component that references
 * xunit.v3.core. ProcessLoadedComponent checks the references once per loaded component and
 * subscribes OnPrepareProjectForBuild only on a match. That handler then adds the target name to
 * the build's disabled list each time the project is prepared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;

namespace nCrunch.Core.InlineModules
{
    public class Xunit3InlineModule : IInlineModule
    {
        public IList<Type> GetTypesRequiredForSerialization()
        {
            return new[] { typeof(XUnit3BuildExtension) };
        }

        public IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new[] { ModuleExtensionReference.Create<XUnit3BuildExtension>() };
        }

        [Serializable]
        public class XUnit3BuildExtension : SnapshotComponentEventHandler, ISnapshotComponentExtension
        {
            /// <summary>
            /// Exposes the same method that ProcessLoadedComponent subscribes on matching
            /// components.
            /// </summary>
            public override BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate PrepareProjectForBuildHandler => OnPrepareProjectForBuild;

            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                // The match compares the file name without its extension, e.g. xunit.v3.core.dll.
                if (component.AssemblyReferences.Any(a => a.File.Path.HasSameExtensionlessFileName("xunit.v3.core")))
                {
                    component.BuildTimeEvents.OnPrepareProjectForBuild += OnPrepareProjectForBuild;
                }
            }

            public ModuleTypeReference GetLoadTimeQueryDeclaration()
            {
                return null;
            }
            
            public void OnPrepareProjectForBuild(ComponentBuildParameters buildParameters, BuildXml buildXml, Dictionary<string, string> buildProperties, BuildOutput buildOutput)
            {
                // Only the target name is recorded here; buildXml, buildProperties and buildOutput
                // are left untouched.
                buildParameters.DisabledBuildTargets.Add("_XunitValidateBuild");
            }
        }
    }
}

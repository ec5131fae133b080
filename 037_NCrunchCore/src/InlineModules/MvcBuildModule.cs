/*
 * Turns off MVC view compilation for builds that do not copy referenced assemblies into the
 * workspace, and warns when it does so. At load, the MvcBuildViews project property is read and
 * kept as a flag. Before each build, the subscribed handler either forces the property to false
 * and adds the warning, or clears the warning id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using nCrunch.TestExecution;
using System.Xml.Linq;
using System.Xml.XPath;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Core.InlineModules
{
    public class MvcBuildModule : IInlineModule
    {
        public IList<Type> GetTypesRequiredForSerialization()
        {
            return new[] { typeof(MvcBuildExtension) };
        }

        public IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new[] { ModuleExtensionReference.Create<MvcBuildExtension>() };
        }

        [Serializable]
        public class MvcBuildExtension : SnapshotComponentEventHandler, ISnapshotComponentExtension
        {
            [Serializable]
            private class MvcBuildQueryDeclaration : ILoadTimeQueryDeclaration
            {
                /// <summary>
                /// Raw property text, set by the scalar query through setMvcBuildViews.
                /// </summary>
                public string MvcBuildViews { get; private set; }

                private void setMvcBuildViews(string result)
                {
                    MvcBuildViews = result;
                }

                public IList<IBuildQueryElement> GetLoadTimeQueryElements()
                {
                    return new IBuildQueryElement[] { new ScalarQueryElement(setMvcBuildViews, "MvcBuildViews") };
                }
            }

            private bool _mvcBuildViewsEnabled;

            public override BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate PrepareProjectForBuildHandler
            {
                get { return OnPrepareProjectForBuildDelegate; }
            }

            public ModuleTypeReference GetLoadTimeQueryDeclaration()
            {             
                return new ModuleTypeReference(typeof (MvcBuildQueryDeclaration));
            }

            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                // First throws if no MvcBuildQueryDeclaration result is present.
                var mvcBuildQueryDeclaration = (MvcBuildQueryDeclaration)analysisResult.LoadTimeQueryResults.First(q => q is MvcBuildQueryDeclaration);

                // Only a case-insensitive "true" sets the flag; any other text leaves view
                // building treated as off.
                _mvcBuildViewsEnabled = mvcBuildQueryDeclaration.MvcBuildViews.CompareCaseInsensitive("true");

                component.BuildTimeEvents.OnPrepareProjectForBuild += OnPrepareProjectForBuildDelegate;
            }

            public void OnPrepareProjectForBuildDelegate(ComponentBuildParameters buildParameters, BuildXml buildXml, Dictionary<string, string> buildProperties, BuildOutput buildOutput)
            {
                // Both conditions are needed; when assemblies are copied or view building is
                // already off, the build properties are left as they are.
                if (!buildParameters.CopyReferencedAssembliesToWorkspace && _mvcBuildViewsEnabled)
                {
                    buildOutput.Warnings.Add(new WarningWithHintText(Warnings.MVCBuildDisabled.Id, null));                  
                    // Overriding the property in buildProperties turns off view compilation for
                    // this build.
                    buildProperties["MvcBuildViews"] = "false";
                    return;
                }
                else
                {
                    // In every other case the MVCBuildDisabled id is taken out of RemovedWarnings.
                    buildOutput.RemovedWarnings.Remove(Warnings.MVCBuildDisabled.Id);
                }
            }
        }
    }
}

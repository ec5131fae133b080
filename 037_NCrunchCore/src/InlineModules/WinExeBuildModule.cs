/*
 * Turns on the UseAppHost build property for Windows Forms or WPF projects whose output type is
 * WinExe. At load time the extension declares a query for three build properties and reads the
 * filled query back in ProcessLoadedComponent. It caches the decision in a field and subscribes
 * its handler to the component's prepare-for-build event. When a build is prepared, the handler
 * writes the property only if the cached decision is true, so other projects' build properties are
 * left unchanged.
 */
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Core.InlineModules
{
	public class WinExeBuildModule : IInlineModule
	{
        public IList<Type> GetTypesRequiredForSerialization() => new[] { typeof(WinExeBuildExtension) };

        public IList<ModuleExtensionReference> GetModuleExtensions() => new[] { ModuleExtensionReference.Create<WinExeBuildExtension>() };

        [Serializable]
        public class WinExeBuildExtension : SnapshotComponentEventHandler, ISnapshotComponentExtension
        {
			/// <summary>
			/// Set in ProcessLoadedComponent and read later by the build handler. As a field of a
			/// serializable class, it is part of the extension's serialized state.
			/// </summary>
			private bool _WinExeBuildEnabled;

            public override BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate PrepareProjectForBuildHandler => OnPrepareProjectForBuildDelegate;

            public ModuleTypeReference GetLoadTimeQueryDeclaration()
            {
                return new ModuleTypeReference(typeof(WinExeBuildQueryDeclaration));
            }

            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                var report = ((WinExeBuildQueryDeclaration)analysisResult.LoadTimeQueryResults.First(q => q is WinExeBuildQueryDeclaration));
                // For example, UseWPF "True" with OutputType "winexe" gives true. UseWindowsForms
                // "true" with OutputType "Exe" gives false, because the UI-framework test and the
                // output-type test must both hold.
                _WinExeBuildEnabled = (report.UseWindowsForms.CompareCaseInsensitive("true") ||
                                        report.UseWpf.CompareCaseInsensitive("true")) &&
							          report.OutputType.CompareCaseInsensitive("WinExe");

                component.BuildTimeEvents.OnPrepareProjectForBuild += OnPrepareProjectForBuildDelegate;                            
            }

            public void OnPrepareProjectForBuildDelegate(ComponentBuildParameters buildParameters, BuildXml buildXml, Dictionary<string, string> buildProperties, BuildOutput buildOutput)
            {
                if (_WinExeBuildEnabled)
                {
                    // The indexer assignment overwrites any value already present under this key.
                    buildProperties["UseAppHost"] = "true";
                }
            }

            [Serializable]
            class WinExeBuildQueryDeclaration : ILoadTimeQueryDeclaration
            {
                public string UseWindowsForms { get; private set; }
                public string UseWpf { get; private set; }
                public string OutputType { get; private set; }

                void ProcessUseWindowsForms(string result) => UseWindowsForms = result;

                void ProcessUseWpf(string result) => UseWpf = result;

                void ProcessOutputType(string result) => OutputType = result;

                public IList<IBuildQueryElement> GetLoadTimeQueryElements()
                {
                    // Each element binds a build property name to the setter that stores its
                    // evaluated value for ProcessLoadedComponent.
                    return new IBuildQueryElement[]
                    {
                        new ScalarQueryElement(ProcessUseWindowsForms, "UseWindowsForms"),
                        new ScalarQueryElement(ProcessUseWpf, "UseWPF"),
                        new ScalarQueryElement(ProcessOutputType, "OutputType")
                    };
                }
            }            
        }        
    }
}

/*
 * Adds settings.stylecop files to a loaded project's members when the project's StyleCopEnabled
 * build property reads true. The module exposes one extension. At load time that extension
 * declares a query type, and the loader fills an instance of it with the evaluated property.
 * ProcessLoadedComponent then reads that instance back from the analysis results and decides
 * whether to look for settings files beside the project file and the solution file.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProjectItems;
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Core.InlineModules
{
    public class StyleCopModule : IInlineModule
    {
        public IList<Type> GetTypesRequiredForSerialization() => new Type[0];

        public IList<ModuleExtensionReference> GetModuleExtensions() => new[] { ModuleExtensionReference.Create<StyleCopExtension>() };

        [Serializable]
        public class StyleCopExtension : ISnapshotComponentExtension
        {
            public ModuleTypeReference GetLoadTimeQueryDeclaration()
            {
                return new ModuleTypeReference(typeof(CodeContractsQueryDeclaration));
            }

            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                // First throws if no result of the declared query type is present. The comparison
                // is against true.ToString(), which is "True", and ignores case, so "true" and
                // "TRUE" also enable the settings lookup.
                var shouldAddStyleCopMember = ((CodeContractsQueryDeclaration)analysisResult.LoadTimeQueryResults.First(q => q is CodeContractsQueryDeclaration))
                                              .StyleCopEnabled.CompareCaseInsensitive(true.ToString());
                if (shouldAddStyleCopMember)
                {
                    var styleCopSettingsFile = FilePath.FromDirectory(component.ProjFilePath.Directory, "settings.stylecop");
                    if (styleCopSettingsFile.Exists())
                        componentManipulator.AddComponentMember(new ContentMember(componentManipulator.GetMemberId(styleCopSettingsFile), styleCopSettingsFile));

                    // The solution-level settings file is checked on its own, so a project can
                    // receive both files. Each file is added only if it exists on disk.
                    styleCopSettingsFile = FilePath.FromDirectory(component.SolutionFilePath.Directory, "settings.stylecop");
                    if (styleCopSettingsFile.Exists())
                        componentManipulator.AddComponentMember(new ContentMember(componentManipulator.GetMemberId(styleCopSettingsFile), styleCopSettingsFile));
                }
            }

            [Serializable]
            private class CodeContractsQueryDeclaration : ILoadTimeQueryDeclaration
            {
                public string StyleCopEnabled { get; private set; }

                private void Process(string result) => StyleCopEnabled = result;

                public IList<IBuildQueryElement> GetLoadTimeQueryElements()
                {
                    // The single element pairs the StyleCopEnabled build property with Process,
                    // which stores the evaluated value for ProcessLoadedComponent to read.
                    return new IBuildQueryElement[] { new ScalarQueryElement(Process, "StyleCopEnabled") };
                }
            }
        }
    }
}

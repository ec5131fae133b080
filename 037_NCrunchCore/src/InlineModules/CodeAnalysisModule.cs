/*
 * Registers a per-component boolean setting, off by default, and an extension that hooks a loaded
 * component's build preparation event whenever that component's setting is off. The hooked handler
 * sets the RunCodeAnalysis build property to false. CodeAnalysisExtension is returned as a type
 * needing serialization, so GridMessage includes it in the contract it builds from every inline
 * module.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.Settings;

namespace nCrunch.Core.InlineModules
{
    /// <summary>
    /// Inline module that keeps Microsoft Code Analysis out of a project's NCrunch builds unless
    /// its setting allows it.
    /// </summary>
    public class CodeAnalysisModule : IInlineModule
    {
        /// <summary>
        /// With the default of false, code analysis is suppressed for every project that does not
        /// set it to true.
        /// </summary>
        public static readonly ComponentSetting<bool> AllowCodeAnalysis = new("AllowCodeAnalysis", "Allow code analysis", "Build Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance,
            changeHandler: new ComponentReloadingChangeHandler(), defaultValue: false,
            tooltip: @"Set to FALSE to prevent Microsoft Code Analysis build steps from executing over this project during NCrunch builds.  Disabling code analysis is generally recommended for performance reasons.");

        public IList<Type> GetTypesRequiredForSerialization() => new[] { typeof(CodeAnalysisExtension) };

        /// <summary>
        /// References both nested classes: the settings provider that registers AllowCodeAnalysis
        /// with the engine, and the extension that applies it.
        /// </summary>
        public IList<ModuleExtensionReference> GetModuleExtensions() => new[] { ModuleExtensionReference.Create<CodeAnalysisSettings>(), ModuleExtensionReference.Create<CodeAnalysisExtension>() };

        public class CodeAnalysisSettings : ISettingsProvider
        {
            public IList<ISetting> GetSettingsToRegisterWithEngine() => new ISetting[] { AllowCodeAnalysis };
        }

        [Serializable]
        public class CodeAnalysisExtension : SnapshotComponentEventHandler, ISnapshotComponentExtension
        {
            public override BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate PrepareProjectForBuildHandler => OnPrepareProjectForBuild;

            public ModuleTypeReference GetLoadTimeQueryDeclaration() => null;

            /// <summary>
            /// Only components with the setting off get the handler; components that allow analysis
            /// keep their build properties untouched.
            /// </summary>
            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                // A change of the setting reloads the component, which reads it again here.
                if (!AllowCodeAnalysis.Get(component.UniqueName))
                    component.BuildTimeEvents.OnPrepareProjectForBuild += OnPrepareProjectForBuild;
            }

            public void OnPrepareProjectForBuild(ComponentBuildParameters buildParameters, BuildXml buildXml, Dictionary<string, string> buildProperties, BuildOutput buildOutput)
            {
                // Overwrites any RunCodeAnalysis value already in the dictionary; values are
                // strings, so false is passed as the text "false".
                buildProperties["RunCodeAnalysis"] = "false";
            }
        }
    }
}

/*
 * Registers two per-component boolean settings and an extension. For each loaded component where
 * either setting is off, the extension subscribes a new handler holding that component's two
 * values to the build preparation event. The handler then sets the matching Code Contracts build
 * properties to false. Dynamic checking defaults to allowed and static checking to disallowed.
 * With the defaults a handler is therefore attached and turns off only static checking.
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
    /// Inline module that keeps Microsoft Code Contracts' runtime and static checking out of a
    /// project's NCrunch builds when its settings say so.
    /// </summary>
    public class CodeContractsModule : IInlineModule
    {
        public static readonly ComponentSetting<bool> AllowDynamicCodeContractChecking = new("AllowDynamicCodeContractChecking", "Allow dynamic code contract checking", "Build Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance,
            changeHandler: new ComponentReloadingChangeHandler(), defaultValue: true,
            tooltip: @"Set to FALSE to prevent Microsoft Code Contracts from running dynamic checking while code from this project is being executed.");

        public static readonly ComponentSetting<bool> AllowStaticCodeContractChecking = new("AllowStaticCodeContractChecking", "Allow static code contract checking", "Build Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance,
            changeHandler: new ComponentReloadingChangeHandler(), defaultValue: false,
            tooltip: @"Set to FALSE to prevent Microsoft Code Contracts from running static checking against the build output assembly during NCrunch builds.  Disabling static code contract checking is generally recommended for performance reasons.");

        /// <summary>
        /// CodeContractsExtension joins the serialization contract GridMessage builds from every
        /// inline module's list.
        /// </summary>
        public IList<Type> GetTypesRequiredForSerialization() => new[] { typeof(CodeContractsExtension) };

        /// <summary>
        /// References the settings provider, which registers both settings with the engine, and the
        /// extension that applies them.
        /// </summary>
        public IList<ModuleExtensionReference> GetModuleExtensions() => new[] { ModuleExtensionReference.Create<CodeContractsSettings>(), ModuleExtensionReference.Create<CodeContractsExtension>() };

        public class CodeContractsSettings : ISettingsProvider
        {
            public IList<ISetting> GetSettingsToRegisterWithEngine() => new ISetting[] { AllowDynamicCodeContractChecking, AllowStaticCodeContractChecking };
        }

        [Serializable]
        public class CodeContractsExtension : SnapshotComponentEventHandler, ISnapshotComponentExtension
        {
            /// <summary>
            /// Both flags stay false unless set by the object initializer in
            /// ProcessLoadedComponent. A false flag forces the matching property off.
            /// </summary>
            private bool _allowDynamicChecking;
            private bool _allowStaticChecking;

            public override BuildTimeSnapshotComponentEventSet.OnPrepareProjectForBuildDelegate PrepareProjectForBuildHandler => OnPrepareProjectForBuild;

            public ModuleTypeReference GetLoadTimeQueryDeclaration() => null;

            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                // The extension instance is shared by all components, so each component gets a
                // handler of its own holding its settings. A change of either setting reloads the
                // component, which reads them again here.
                var handler = new CodeContractsExtension
                {
                    _allowDynamicChecking = AllowDynamicCodeContractChecking.Get(component.UniqueName),
                    _allowStaticChecking = AllowStaticCodeContractChecking.Get(component.UniqueName)
                };
                // Subscribes only when at least one check is disallowed. With dynamic false and
                // static true, the handler later sets only CodeContractsEnableRuntimeChecking.
                if (!handler._allowDynamicChecking || !handler._allowStaticChecking)
                    component.BuildTimeEvents.OnPrepareProjectForBuild += handler.OnPrepareProjectForBuild;
            }

            /// <summary>
            /// Reads the two flags of the instance it was subscribed from, not the settings, so a
            /// change takes effect only after the component is reloaded.
            /// </summary>
            public void OnPrepareProjectForBuild(ComponentBuildParameters buildParameters, BuildXml buildXml, Dictionary<string, string> buildProperties, BuildOutput buildOutput)
            {
                // The two checks are independent, so one call can set both properties. Either
                // write overwrites any value already present.
                if (!_allowDynamicChecking)
                    buildProperties["CodeContractsEnableRuntimeChecking"] = "false";
                if (!_allowStaticChecking)
                    buildProperties["CodeContractsRunCodeAnalysis"] = "false";
            }
        }
    }
}

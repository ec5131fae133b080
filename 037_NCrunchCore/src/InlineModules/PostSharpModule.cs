/*
 * Adds a _PostSharpOtherReference build item for projects that use PostSharp with a .NET Core SDK.
 * The item points at a test runtime DLL in the working directory. The extension declares no
 * load-time query and no serializable types, and it does all its work while the component is
 * loaded.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProjectItems;
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.ModuleManagement;

namespace nCrunch.Core.InlineModules
{
    public class PostSharpModule : IInlineModule
    {
        public IList<Type> GetTypesRequiredForSerialization()
        {
            return new Type[0];
        }
        
        public IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new[] { ModuleExtensionReference.Create<PostSharpExtension>() };
        }

        [Serializable]
        private class PostSharpExtension : ISnapshotComponentExtension
        {
            public ModuleTypeReference GetLoadTimeQueryDeclaration()
            {
                return null;
            }

            public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                // Projects loaded without a .NET Core SDK version are left unchanged.
                if (component.LoadOutput.DotNetCoreSdkVersion == null)
                    return;

                // A reference counts as PostSharp when its file name without extension matches, so
                // PostSharp.dll qualifies.
                if (component.AssemblyReferences.FirstOrDefault(r => r.File.Path.HasSameExtensionlessFileName("PostSharp")) == null)
                    return;

                const string otherFilePointerFileName = "NCrunch.TestRuntime.DotNetCore.dll";

                // The DLL is resolved against the current working directory, and its absolute path
                // is passed as the item's value.
                var exportedTestRuntimeDll = ServiceLocator.Get<IWorkingDirectory>().Value
                    .GetFile(otherFilePointerFileName, false);

                component.BuildXml.AddItem("_PostSharpOtherReference", exportedTestRuntimeDll.AbsolutePath, string.Empty);

                Logger.LogLine("Added '_PostSharpOtherReference' item pointing to " + exportedTestRuntimeDll);
            }
        }
    }
}

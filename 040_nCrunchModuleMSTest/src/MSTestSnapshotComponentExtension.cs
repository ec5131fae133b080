/*
 * Asks the build analysis for "Shadow" items through a load-time query, and once a component is
 * loaded, makes any files found part of that component. When shadow files exist, the component's
 * referenced assemblies must exist in the workspace, an accessor warning is attached, and each
 * file is added as a content member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Core;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProjectItems;
using static nCrunch.TestExecution.Warnings;

namespace nCrunch.Module.MSTest
{
    public class MSTestSnapshotComponentExtension : ISnapshotComponentExtension, ITransientModuleExtension
    {
        public ModuleTypeReference GetLoadTimeQueryDeclaration()
        {
            return new ModuleTypeReference(typeof(MSTestLoadTimeQuery));
        }

        public void ProcessLoadedComponent(SnapshotComponent component, ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
        {            
            // Single throws unless the results hold exactly one MSTestLoadTimeQuery, so the query
            // declared by GetLoadTimeQueryDeclaration must come back exactly once.
            var queryResults = analysisResult.LoadTimeQueryResults.OfType<MSTestLoadTimeQuery>().Single();
            var shadowFiles = componentManipulator.GetFilePathsRelativeToProjectDirectory(queryResults.ShadowFiles);

            if(shadowFiles.Length > 0)
            {
                Logger.LogLine(LogVerbosity.Debug, "MSTest private method accessors exist - Copy Referenced Assemblies To Workspace has been implicitly enabled for this component");

                component.ReferencedAssembliesMustExistInWorkspace = true;
                component.AddWarning(MSTestAccessorsExist.Id);

                foreach (var shadowFile in shadowFiles)
                    componentManipulator.AddComponentMember(new ContentMember(componentManipulator.GetMemberId(shadowFile), shadowFile));
            }
        }
               

        [Serializable]
        private class MSTestLoadTimeQuery : ILoadTimeQueryDeclaration
        {
            public string[] ShadowFiles { get; private set; }

            public IList<IBuildQueryElement> GetLoadTimeQueryElements()
            {
                return new[]
                {
                    new MultiQueryElement(result => ShadowFiles = result, "Shadow")
                };
            }
        }
    }
}

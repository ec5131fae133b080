/*
 * Adapts components that reference an assembly named Reqnroll. Their .feature content members
 * become code members, referenced Reqnroll.* assemblies are copied next to the build output, and
 * test processes get an environment variable. ProcessLoadedComponent decides this per component
 * and subscribes the two event methods only when the reference is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Core.InlineModules
{
    public class ReqnrollModule : nCrunch.Core.ModuleManagement.IInlineModule
    {
        public IList<Type> GetTypesRequiredForSerialization()
        {
            return new Type[] { typeof(ReqnrollExtension) };
        }

        public IList<ModuleExtensionReference> GetModuleExtensions()
        {
            return new[] { ModuleExtensionReference.Create<ReqnrollExtension>() };
        }

        [Serializable]
        public class ReqnrollExtension : SnapshotComponentEventHandler, ISnapshotComponentExtension
        {
            /// <summary>
            /// These overrides return the same two methods that ProcessLoadedComponent subscribes
            /// on each matching component.
            /// </summary>
            public override CoreSnapshotComponentEventSet.OnPrepareRuntimeEnvironmentProcessLoadParametersDelegate PrepareRuntimeEnvironmentProcessLoadParametersHandler => PrepareRuntimeEnvironmentProcessLoadParameters;
            public override CoreSnapshotComponentEventSet.OnProcessBuildOutputDelegate ProcessBuildOutputHandler => ProcessBuildOutput;
            public ModuleTypeReference GetLoadTimeQueryDeclaration()
            {
                return null;
            }

            public void ProcessLoadedComponent(SnapshotComponent component, nCrunch.Compiler.ComponentBuildAnalysisResult analysisResult, ComponentLoadTimeManipulator componentManipulator)
            {
                // The reference is matched by file name without its extension, e.g. Reqnroll.dll.
                if (component.AssemblyReferences.FirstOrDefault(r => r.File.Path.HasSameExtensionlessFileName("Reqnroll")) == null)
                    return;

                var featureMembers = component.Members.OfType<ContentMember>().Where(m => m.FilePath.HasExtension("feature")).ToArray();
                // ToList copies the non-feature members now. Except is lazy, so without the copy
                // the Clear below would empty the sequence being read.
                var membersToProcess = component.Members.Except(featureMembers).ToList();

                foreach (var contentMember in featureMembers)
                    membersToProcess.Add(new CodeMember(contentMember.Id, contentMember.FilePath));

                component.Members.Clear();
                component.Members.AddRange(membersToProcess);

                component.CoreEvents.OnPrepareRuntimeEnvironmentProcessLoadParameters += PrepareRuntimeEnvironmentProcessLoadParameters;
                component.CoreEvents.OnProcessBuildOutput += ProcessBuildOutput;
            }

            void ProcessBuildOutput(SnapshotComponent component, nCrunch.Compiler.BuildOutput buildOutput)
            {
                // Every referenced file whose name starts with "Reqnroll." is copied into the
                // compiled assembly's directory, unless a file of that name is already there.
                // Reqnroll.dll itself matches, because the name includes its extension.
                foreach (var assemblyReference in component.AssemblyReferences)
                {
                    var fileName = assemblyReference.File.Path.GetFileName();
                    if (!fileName.StartsWith("Reqnroll."))
                        continue;

                    var outputFile = buildOutput.CompiledAssemblyFilePath.Directory.GetFile(fileName, false);
                    if (outputFile.Exists())
                        continue;
                    
                    assemblyReference.File.Path.CopyTo(outputFile, false);
                }
            }

            public void PrepareRuntimeEnvironmentProcessLoadParameters(SnapshotComponent component, FlattenedComponentDependencies componentsInProcess, ProcessLoadParameters processLoadParameters)
            {
                processLoadParameters.WithEnvironmentVariable("REQNROLL_DISABLE_PARALLEL", "1");
            }
        }
    }
}

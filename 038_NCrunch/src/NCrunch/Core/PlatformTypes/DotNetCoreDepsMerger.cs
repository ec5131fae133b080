/*
 * Merges several .deps.json documents into the first one in the list, which has the highest
 * priority, and returns the merged JSON text. Two exclusion sets hold entry names with their
 * "/version" part removed; they start with what the first document already holds, and every entry
 * copied in later adds its name. Because of this, a lower-priority document can only contribute
 * names that nothing before it supplied. From each lower-priority document, only the dependencies
 * of that document's own assembly are copied into the runtime target's section and the libraries
 * section. Project-type library entries for assemblies that are not collocated are stripped before
 * and after merging. Finally, collocated project libraries are retyped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using nCrunch.Common;

namespace nCrunch.Core.PlatformTypes
{
    public class DotNetCoreDepsMerger
    {
        /// <summary>
        /// Library names (version removed, compared case-insensitively) already in the merged
        /// result; GetTargetsInLowerPriorityLibs skips any name in this set.
        /// </summary>
        private HashSet<string> librariesToExclude;
        /// <summary>
        /// Target assembly names (version removed, compared case-insensitively) already in the
        /// merged result; GetTargetsInDepsFile skips any name in this set.
        /// </summary>
        private HashSet<string> targetAssembliesToExclude;

        /// <summary>
        /// depsFiles is ordered highest priority first and must hold at least one entry, because
        /// index 0 is the base that gets edited and serialized.
        /// </summary>
        public string MergeDepsInOrderOfPriority(IList<DepsFile> depsFiles, HashSet<string> collocatedAssemblies, HashSet<string> collocatedProjects)
        {
            // Both sets are rebuilt on every call, so nothing carries over between merges on the
            // same instance.
            librariesToExclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            targetAssembliesToExclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var mergedJson = depsFiles[0].JsonContent;

            var highestPriorityTargets = GetTargetsInDepsFile(mergedJson, null);
            // Collocated projects are left out of the seed exclusions, so a later document's entry
            // for them can still be written; WriteAssemblyToTargets replaces it by name, e.g.
            // "MyProj/2.0.0" replaces "MyProj/1.0.0".
            highestPriorityTargets.RemoveAll(target => collocatedProjects.Contains(RemoveVersionPart(target.Name)));
            AddTargetsToExclusionList(highestPriorityTargets, targetAssembliesToExclude);

            var highestPriorityLibs = GetTargetsInLowerPriorityLibs(mergedJson, null);
            highestPriorityLibs.RemoveAll(target => collocatedProjects.Contains(RemoveVersionPart(target.Name)));
            AddTargetsToExclusionList(highestPriorityLibs, librariesToExclude);

            for (var loop = 1; loop < depsFiles.Count; loop++)
            {
                var lowerPriorityJson = depsFiles[loop].JsonContent;
                // Only the names this assembly lists as dependencies are taken from the
                // lower-priority document, which keeps unrelated entries out of the merge.
                var lowerPriorityProjectDepsTargets = GetTargetsInDepsFileForAssembly(depsFiles[loop].AssemblyName, lowerPriorityJson);
                // A collocated assembly also contributes its own entry, not just its dependencies.
                if (collocatedAssemblies.Contains(depsFiles[loop].AssemblyName))
                    lowerPriorityProjectDepsTargets.Add(depsFiles[loop].AssemblyName);

                RemoveRedundantDrmEntries(lowerPriorityJson, collocatedAssemblies);  // Note that we remove redundant entries *before* we merge

                // Filtering uses the exclusions built from earlier documents, so the first
                // document to supply a name wins, and the write helpers then add the written names
                // so that later documents cannot override them.
                WriteProjectDepsSectionForTargets(mergedJson, GetTargetsInDepsFile(lowerPriorityJson, lowerPriorityProjectDepsTargets));
                WriteLibsSectionForTargets(mergedJson, GetTargetsInLowerPriorityLibs(lowerPriorityJson, lowerPriorityProjectDepsTargets));
            }

            RemoveRedundantDrmEntries(mergedJson, collocatedAssemblies);
            ChangePriorityProjectCollocatedDependenciesToProjectLib(mergedJson, collocatedProjects);

            return mergedJson.ToString();
        }

        /// <summary>
        /// Scans the runtimeTarget section for the entry whose versionless name equals the given
        /// assembly, and returns the keys of its "dependencies" object. It stops at the first
        /// matching dependencies block and returns an empty set when the assembly or its
        /// dependencies are absent.
        /// </summary>
        private HashSet<string> GetTargetsInDepsFileForAssembly(string assembly, JObject json)
        {
            var targetsList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            JObject targetsSection = (JObject) json["targets"];
            var runtimeTarget = GetRuntimeTarget(json);
            foreach (JProperty target in targetsSection.Children())
            {
                if (target.Name.ToString().CompareCaseInsensitive(runtimeTarget))
                {
                    foreach (JObject assemblyPropertySection in target.Children())
                    {
                        foreach (JProperty targetAssembly in assemblyPropertySection.Children())
                        {
                            if (RemoveVersionPart(targetAssembly.Name).CompareCaseInsensitive(assembly))
                            {
                                var dependencies = targetAssembly.First().Children();
                                foreach (JProperty propertySectionInTarget in dependencies)
                                {
                                    if (propertySectionInTarget.Name == "dependencies")
                                    {
                                        var dependencyList = propertySectionInTarget.First().Children();
                                        foreach (JProperty targetInProjectDeps in dependencyList)
                                            targetsList.Add(targetInProjectDeps.Name);
                                        return targetsList;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return targetsList;
        }

        private void AddTargetsToExclusionList(IEnumerable<JProperty> targets, HashSet<string> targetsToExclude)
        {
            foreach (JProperty target in targets)
                targetsToExclude.Add(RemoveVersionPart(target.Name));
        }

        private void WriteProjectDepsSectionForTargets(JObject mergedJson, IEnumerable<JProperty> dependencyTargetsInLowerPriorityDeps)
        {
            var targets = (JObject) mergedJson["targets"];

            // Trailing slashes are trimmed on both sides, so ".NETCoreApp,Version=v2.1/" still
            // matches a target key written without the slash.
            var onlyTargetIdentifier = GetRuntimeTarget(mergedJson).TrimEnd('/');

            foreach (JProperty target in targets.Children())
            {
                if (target.Name.ToString().TrimEnd('/').CompareCaseInsensitive(onlyTargetIdentifier))
                {
                    foreach (var dependencyTarget in dependencyTargetsInLowerPriorityDeps)
                    {
                        RemoveAssemblyVersionInfo(dependencyTarget);
                        // The target property's value is the object holding one property per
                        // assembly, and each dependency is written into it.
                        var assemblyPropertySection = (JObject) target.Children().First();
                        WriteAssemblyToTargets(assemblyPropertySection, dependencyTarget);
                    }
                }
            }

            // Names are excluded only after writing, so every entry of this batch is written even
            // if two of them share a name.
            AddTargetsToExclusionList(dependencyTargetsInLowerPriorityDeps, targetAssembliesToExclude);
        }

        private void RemoveAssemblyVersionInfo(JProperty targetAssemblyPropertySection)
        {
            var assemblySection = (JObject) targetAssemblyPropertySection.Children().First();
            if (assemblySection.Children().OfType<JProperty>().Any(x => x.Name == "dependencies"))
                return;

            var doubleNestedTargetSection = assemblySection.Children().OfType<JProperty>().FirstOrDefault(x => x.Name == "dependencies");
            if (doubleNestedTargetSection == null)
                return;

            JProperty nestedDependency = new JProperty("dependencies", doubleNestedTargetSection.Value);
            WriteAssemblyToTargets(assemblySection, nestedDependency);
        }

        /// <summary>
        /// Writes by name without version: an existing entry with the same text before "/" is
        /// replaced in place (any version), otherwise the entry is appended after the last child,
        /// and an empty object receives it as its first child.
        /// </summary>
        private void WriteAssemblyToTargets(JObject lowerPriorityAssembliesForTarget, JProperty targetToWrite)
        {
            if (lowerPriorityAssembliesForTarget.Children().Any())
            {
                JProperty asemblyWithProjectAsBase = lowerPriorityAssembliesForTarget.Children().OfType<JProperty>().FirstOrDefault(x => AssemblyTargetMatches(x.Name, targetToWrite.Name));
                if (asemblyWithProjectAsBase != null)
                {
                    asemblyWithProjectAsBase.Replace(targetToWrite);
                    return;
                }

                lowerPriorityAssembliesForTarget.Children().Last().AddAfterSelf(targetToWrite);
            }
            else
            {
                lowerPriorityAssembliesForTarget.AddFirst(targetToWrite);
            }
        }

        private bool AssemblyTargetMatches(string assembly1, string assembly2)
        {
            // Only the text before the first "/" is compared, so "Foo/1.0.0" matches "Foo/2.0.0".
            return assembly1.GetAllTextBeforeSubstring("/").CompareCaseInsensitive(assembly2.GetAllTextBeforeSubstring("/"));
        }

        private void WriteLibsSectionForTargets(JObject mergedJson, IEnumerable<JProperty> dependencyTargetsInLowerPriorityDepsReference)
        {
            JObject mergedLibrariesSection = (JObject) mergedJson["libraries"];
            foreach (var targetInLowerPriorityDepsReference in dependencyTargetsInLowerPriorityDepsReference)
            {
                WriteAssemblyToTargets(mergedLibrariesSection, targetInLowerPriorityDepsReference);
            }

            AddTargetsToExclusionList(dependencyTargetsInLowerPriorityDepsReference, librariesToExclude);
        }

        /// <summary>
        /// A null targetsToInclude means every target entry that is not excluded; otherwise the
        /// versionless name must also be in the set.
        /// </summary>
        private List<JProperty> GetTargetsInDepsFile(JObject json, HashSet<string> targetsToInclude)
        {
            var targetsInDepsFile = new List<JProperty>();

            JObject targetsSection = (JObject) json["targets"];
            var runtimeTarget = GetRuntimeTarget(json);
            foreach (JProperty target in targetsSection.Children())
            {
                if (target.Name.ToString().CompareCaseInsensitive(runtimeTarget))
                {
                    foreach (JObject assemblyPropertySection in target.Children())
                    {
                        foreach (JProperty targetAssembly in assemblyPropertySection.Children())
                        {
                            string assemblyName = RemoveVersionPart(targetAssembly.Name);
                            if (!targetAssembliesToExclude.Contains(assemblyName))
                            {
                                if (targetsToInclude == null || targetsToInclude.Contains(assemblyName))
                                    targetsInDepsFile.Add(targetAssembly);
                            }
                        }
                    }
                }
            }

            return targetsInDepsFile;
        }

        /// <summary>
        /// Reads runtimeTarget.name, which selects the one targets section used for merging; a
        /// document without it throws.
        /// </summary>
        private string GetRuntimeTarget(JObject json)
        {
            foreach (JProperty targets in ((JObject) json["runtimeTarget"]).Children())
            {
                if (targets.Name == "name")
                    return targets.Value.ToString();
            }

            throw new Exception("No target name");
        }

        /// <summary>
        /// Same filtering as GetTargetsInDepsFile, applied to the libraries section and the library
        /// exclusion set.
        /// </summary>
        private List<JProperty> GetTargetsInLowerPriorityLibs(JObject lowerPriorityJson, HashSet<string> targetsToInclude)
        {
            var targetsInLowerPriorityDependsReference = new List<JProperty>();

            var lowerPriorityLibs = (JObject) lowerPriorityJson["libraries"];
            foreach (JProperty target in lowerPriorityLibs.Children())
            {
                string targetName = RemoveVersionPart(target.Name);
                if (!librariesToExclude.Contains(targetName))
                {
                    if (targetsToInclude == null || targetsToInclude.Contains(targetName))
                        targetsInLowerPriorityDependsReference.Add(target);
                }
            }

            return targetsInLowerPriorityDependsReference;
        }

        /// <summary>
        /// Returns the text before the first "/", e.g. "Newtonsoft.Json/12.0.1" gives
        /// "Newtonsoft.Json".
        /// </summary>
        private string RemoveVersionPart(string nugetToRemoveVersionFrom)
        {
            int startIndex = 0;
            return nugetToRemoveVersionFrom.Substring(startIndex, nugetToRemoveVersionFrom.IndexOf('/'));
        }

        /// <summary>
        /// Works in two passes: it first collects the library and target tokens, then removes them
        /// at the end, so that the sections are not changed while they are still being enumerated.
        /// </summary>
        private void RemoveRedundantDrmEntries(JObject json, HashSet<string> collocatedAssemblies)
        {
            // Look for libraries to remove from the deps file
            List<JToken> importedTargetsToRemove = new List<JToken>();
            JObject jsonLibraries = (JObject) json["libraries"];
            var assembliesToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JProperty library in jsonLibraries.Children())
            {
                foreach (JObject librarySection in library.Children())
                {
                    foreach (var libraryProperty in librarySection.Children().OfType<JProperty>())
                    {
                        if (libraryProperty.Name == "type")
                        {
                            // Only library entries whose "type" text matches one of these two
                            // values are candidates; collocated assemblies keep theirs.
                            if (libraryProperty.Value.ToString() == "\"projectTypeWillActAsNugetPackage\"" || libraryProperty.Value.ToString() == "\"project\"")
                            {
                                string assemblyName = RemoveVersionPart(library.Name);
                                if (!collocatedAssemblies.Contains(assemblyName))
                                {
                                    importedTargetsToRemove.Add(library);
                                    assembliesToRemove.Add(assemblyName);
                                }
                            }
                        }
                    }
                }
            }

            // Remove matching targets from deps file
            foreach (var target in ((JObject) json["targets"]).Children())
            {
                foreach (var targetSection in target.Children())
                {
                    foreach (JProperty assemblyTarget in targetSection.Children())
                    {
                        if (assembliesToRemove.Contains(RemoveVersionPart(assemblyTarget.Name)))
                        {
                            importedTargetsToRemove.Add(assemblyTarget);
                        }
                    }
                }
            }

            foreach (var assemblyToRemove in importedTargetsToRemove)
                assemblyToRemove.Remove();
        }

        /// <summary>
        /// Retypes each library that is a collocated project and has the "project" type text,
        /// giving it the same marker value that RemoveRedundantDrmEntries treats as project-like.
        /// </summary>
        private void ChangePriorityProjectCollocatedDependenciesToProjectLib(JObject json, HashSet<string> collocatedProjects)
        {
            JObject jsonLibraries = (JObject) json["libraries"];

            foreach (JProperty assembly in jsonLibraries.Children())
            {
                foreach (JObject targetSection in assembly.Children())
                {
                    foreach (JProperty targetProperty in targetSection.Children().OfType<JProperty>())
                    {
                        if (targetProperty.Name == "type" && targetProperty.Value.ToString() == "\"project\"")
                        {
                            string assemblyTarget = RemoveVersionPart(assembly.Name);
                            if (collocatedProjects.Contains(assemblyTarget))
                                targetProperty.Value = "\"projectTypeWillActAsNugetPackage\"";
                        }
                    }
                }
            }
        }
    }
}

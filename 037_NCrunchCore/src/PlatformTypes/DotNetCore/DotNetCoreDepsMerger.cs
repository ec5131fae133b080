/*
 * Merges several .NET Core deps JSON documents into the first one and can add a single assembly
 * reference entry to one document. MergeDepsInOrderOfPriority parses the first file as the
 * primary, records the names of its target packages and libraries, then for each later file merges
 * only the packages and libraries named as direct dependencies of that file's own assembly and not
 * yet recorded, so earlier files win. Both name sets are instance fields that each merge call
 * rebuilds and that the helpers read and extend. After merging, excluded library types are
 * stripped, matching references become projects, and dependency lists are restored.
 */
#nullable enable
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class DotNetCoreDepsMerger
    {
        /// <summary>
        /// Base names (text before the first '/') of libraries already in the result, compared
        /// case-insensitively; getUnmergedLibraries skips these, so a later file cannot add a
        /// second copy.
        /// </summary>
        private HashSet<string> _mergedLibraryNames;
        /// <summary>
        /// Same as the library set, but for entries in the chosen runtime target's package list.
        /// </summary>
        private HashSet<string> _mergedPackageNames;

        // From libraries section, element named "type"
        // Known values: 
        // "project" indicates dependencies on another project
        // "runtimepack" indicates self-contained runtime components
        // "referenceassembly" indicates framework compile-reference deps
        static readonly HashSet<string> _libraryTypesExcludedFromMerge = new HashSet<string>(new[] { "project", "reference", "runtimepack", "referenceassembly" });

        /// <summary>
        /// depsFiles must hold at least one entry, because index 0 is read without a check. The
        /// primary document is changed in place and returned as text.
        /// </summary>
        public string MergeDepsInOrderOfPriority(IList<DepsFile> depsFiles, HashSet<string> collocatedAssemblies, HashSet<string> collocatedProjects)
        {
            // Reset on every call, so names recorded by a previous merge never block this one.
            _mergedLibraryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _mergedPackageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var primaryDeps = JObject.Parse(depsFiles[0].DepsContent);
            var packages = getUnmergedPackagesForChosenRuntimeTarget(primaryDeps, null);

            packages.RemoveAll(p => collocatedProjects.Contains(getPackageNameWithoutVersion(p.Name))); // project-based deps won't be able to properly resolve dependencies, so remove them here and allow the secondary resolution to add them to the primary as a sub-dependency
            // Marking happens after the collocated projects are removed, so those entries stay
            // unmarked and a later file may replace them through addToObject, which overwrites a
            // same-named property.
            markAsMerged(packages, _mergedPackageNames);

            var libraries = getUnmergedLibraries(primaryDeps, null);
            libraries.RemoveAll(l => collocatedProjects.Contains(getPackageNameWithoutVersion(l.Name)));
            markAsMerged(libraries, _mergedLibraryNames);

            // Keyed by each secondary file's AssemblyName; convertAssemblyReferencesIntoProjects
            // uses it to give the matching primary entries a dependencies list.
            var dependencyProjectDependenciesByName = new Dictionary<string, Dictionary<string, string>>();

            for (int i = 1; i < depsFiles.Count; i++)
            {
                var json = JObject.Parse(depsFiles[i].DepsContent);
                // Must run before stripping, since the file's own entry is usually typed "project"
                // and would be removed with its dependencies.
                var packageDependencies = readDependenciesFromJson(depsFiles[i].AssemblyName, json);
                dependencyProjectDependenciesByName[depsFiles[i].AssemblyName] = packageDependencies;
                stripDeclarationsThatShouldNotBeMerged(json, collocatedAssemblies);

                // The dependency map acts as a filter: only packages that this file's assembly
                // depends on directly, and that no earlier file supplied, are merged.
                mergePackages(primaryDeps, getUnmergedPackagesForChosenRuntimeTarget(json, packageDependencies));
                mergeLibraries(primaryDeps, getUnmergedLibraries(json, packageDependencies));
            }

            // The primary is stripped last, so entries merged from secondary files are filtered by
            // the same rules.
            stripDeclarationsThatShouldNotBeMerged(primaryDeps, collocatedAssemblies);
            convertAssemblyReferencesIntoProjects(primaryDeps, collocatedProjects, dependencyProjectDependenciesByName);

            return primaryDeps.ToString();
        }

        /// <summary>
        /// Adds referencedAssemblyName as a dependency of the single runtime-target entry whose
        /// runtime assets include primaryAssemblyName. It also adds a runtime entry and a library
        /// entry, both keyed "name/assemblyVersion". Any shape it does not expect, and any
        /// exception, returns the input text unchanged.
        /// </summary>
        public string AddAssemblyReference(string depsContent, string primaryAssemblyName, string referencedAssemblyName, string assemblyVersion, string fileVersion)
        {
            try
            {
                var depsJson = JObject.Parse(depsContent);
                JObject runtimeTarget = getRuntimeTarget(depsJson);
                JProperty[] runtimeTargetEntries = runtimeTarget.Properties().Where(p => declarationContainsRuntimeAssembly(p, primaryAssemblyName)).ToArray();

                // Zero or several matching entries leave the target ambiguous, so nothing is
                // changed.
                if (runtimeTargetEntries.Length != 1 || !(depsJson["libraries"] is JObject libraries))
                    return depsContent;

                if (!(runtimeTargetEntries[0].Value is JObject runtimeTargetPackage))
                    return depsContent;

                var dependenciesNode = runtimeTargetPackage["dependencies"];

                // A dependencies node that exists but is not an object cannot take a property, so
                // the document is returned as is.
                if (dependenciesNode != null && dependenciesNode.Type != JTokenType.Object)
                    return depsContent;

                // When the entry has no dependencies node, one is created and put first in the
                // entry.
                if (!(dependenciesNode is JObject dependencies))
                {
                    dependencies = new JObject();
                    runtimeTargetPackage.AddFirst(new JProperty("dependencies", dependencies));
                }

                // Just using the same version for both the dependency and the runtime target, but maybe there's an important reason why I shouldn't?
                addToObject(dependencies, new JProperty(referencedAssemblyName, assemblyVersion));

                var runtimeTargetEntryAssemblyFileVersions = new JObject();

                runtimeTargetEntryAssemblyFileVersions.Add("assemblyVersion", assemblyVersion);
                runtimeTargetEntryAssemblyFileVersions.Add("fileVersion", fileVersion);

                var runtimeTargetEntryAssemblyNames = new JObject();

                runtimeTargetEntryAssemblyNames.Add(referencedAssemblyName + ".dll", runtimeTargetEntryAssemblyFileVersions);

                var runtimeTargetEntry = new JObject();

                runtimeTargetEntry.Add("runtime", runtimeTargetEntryAssemblyNames);

                addToObject(runtimeTarget, new JProperty(referencedAssemblyName + "/" + assemblyVersion, runtimeTargetEntry));

                // It seems silly to add this package into libraries when delivered as a Project, but it seems to be completely missing when I merge without it, producing a runtime error:
                // "Unable to resolve library 'libraryName/X.X.X' for .NETCoreApp,Version=vX.X
                var libraryElement = new JObject();

                // Type "reference" matters later: stripDeclarationsThatShouldNotBeMerged removes
                // such libraries unless they are collocated, and
                // convertAssemblyReferencesIntoProjects turns them into "project" for collocated
                // projects.
                libraryElement.Add("type", "reference");
                libraryElement.Add("serviceable", false);
                libraryElement.Add("sha512", "");

                addToObject(libraries, new JProperty(referencedAssemblyName + "/" + assemblyVersion, libraryElement));

                return depsJson.ToString();
            }
            catch
            {
                return depsContent;
            }
        }

        /// <summary>
        /// A trailing '/' is trimmed from both names before the case-insensitive match. First
        /// throws when no target matches, and AddAssemblyReference turns that into an unchanged
        /// result.
        /// </summary>
        private JObject getRuntimeTarget(JObject json)
        {
            var runtimeTargetName = getRuntimeTargetName(json).TrimEnd('/');
            return (JObject)((JObject)json["targets"]).Properties().First(p => p.Name.TrimEnd('/').CompareCaseInsensitive(runtimeTargetName)).Value;
        }

        /// <summary>
        /// Returns the dependency name-to-version map of the first entry in the runtime target
        /// whose base name equals projectName. If there is no such entry with a dependencies node,
        /// the map is empty.
        /// </summary>
        private Dictionary<string, string> readDependenciesFromJson(string projectName, JObject depsJson)
        {
            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            JObject specificTargetJson = (JObject)depsJson["targets"];
            var runtimeTargetName = getRuntimeTargetName(depsJson);

            // Find the package reference in the "targets" section that matches the passed projectName
            foreach (var node in specificTargetJson.Children())
            {
                var targetNode = (JProperty)node;
                if (targetNode.Name.ToString().CompareCaseInsensitive(runtimeTargetName))
                {
                    foreach (var project in targetNode.Children())
                    {
                        foreach (var property in ((JObject)project).Children())
                        {
                            var propertyData = (JProperty)property;
                            if (getPackageNameWithoutVersion(propertyData.Name).CompareCaseInsensitive(projectName))
                            {
                                // An entry that matches by name but has no dependencies property
                                // does not end the search; later entries are still checked.
                                foreach (var propType in propertyData.First().Children())
                                {
                                    var propertyType = (JProperty)propType;
                                    if (propertyType.Name == "dependencies")
                                    {
                                        foreach (JProperty dependency in propertyType.First().Children())
                                            results.Add(dependency.Name, dependency.Value.ToString());

                                        return results;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Appends after the last property, or adds first when the object is empty, because Last()
        /// has nothing to return on an empty object.
        /// </summary>
        private void addPackageDeclaration(JProperty package, JProperty declaration)
        {
            if (package.First().Children().Any())
                package.First().Children().Last().AddAfterSelf(declaration);
            else
                ((JObject)package.First()).AddFirst(declaration);
        }

        /// <summary>
        /// Checks only the direct properties of the package's value object.
        /// </summary>
        private bool checkPackageContains(JProperty package, string propertyName)
        {
            foreach (var child in package.First().Children())
            {
                if (((JProperty)child).Name == propertyName)
                    return true;
            }

            return false;
        }

        private void markAsMerged(IEnumerable<JProperty> packages, HashSet<string> mergedSet)
        {
            foreach (JProperty p in packages)
                mergedSet.Add(getPackageNameWithoutVersion(p.Name));
        }

        /// <summary>
        /// Adds each package to every target whose name, with any trailing '/' trimmed, matches the
        /// runtime target name. The packages are then recorded, so later files skip them.
        /// </summary>
        private void mergePackages(JObject mergeTarget, IEnumerable<JProperty> packages)
        {
            var specificTargetJson = (JObject)mergeTarget["targets"];
            var runtimeTargetName = getRuntimeTargetName(mergeTarget).TrimEnd('/');

            foreach (var node in specificTargetJson.Children())
            {
                var targetNode = (JProperty)node;
                if (targetNode.Name.ToString().TrimEnd('/').CompareCaseInsensitive(runtimeTargetName))
                {
                    foreach (var p in packages)
                    {
                        // The compile section is filled in before insertion so the merged entry
                        // carries both runtime and compile assets.
                        addCompileAssemblyNameToPackage(p);
                        var packageChildren = (JObject)targetNode.Children().First();
                        addToObject(packageChildren, p);
                    }
                }
            }

            markAsMerged(packages, _mergedPackageNames);
        }

        /// <summary>
        /// Leaves an existing compile section alone. When there is none, it copies the runtime
        /// section's value under "compile", and when runtime is also missing it does nothing.
        /// </summary>
        private void addCompileAssemblyNameToPackage(JProperty target)
        {
            var declaration = (JObject)target.Children().First();

            if (declaration.OfType<JProperty>().Any(x => x.Name == "compile"))
                return;

            var runtimeData = declaration.OfType<JProperty>().FirstOrDefault(x => x.Name == "runtime");

            if (runtimeData == null)
                return;

            var compileProperty = new JProperty("compile", runtimeData.Value);
            addToObject(declaration, compileProperty);
        }

        /// <summary>
        /// Replaces any property whose name matches before '/' (for example "Foo/1.0" is replaced
        /// by "foo/2.0"), and otherwise appends the new property. The empty case uses AddFirst,
        /// because Last() has nothing to return on an empty object.
        /// </summary>
        private void addToObject(JObject obj, JProperty tokenToAdd)
        {
            if (obj.Children().Any())
            {
                var existingProperty = obj.Children().OfType<JProperty>().FirstOrDefault(p => hasSameName(p.Name, tokenToAdd.Name));

                if (existingProperty != null)
                    existingProperty.Replace(tokenToAdd);
                else
                    obj.Children().Last().AddAfterSelf(tokenToAdd);
            }
            else
                obj.AddFirst(tokenToAdd);
        }

        /// <summary>
        /// The names are compared case-insensitively on their text before "/", so version
        /// differences are ignored.
        /// </summary>
        private bool hasSameName(string name1, string name2) => name1.GetAllTextBeforeSubstring("/").CompareCaseInsensitive(name2.GetAllTextBeforeSubstring("/"));

        private void mergeLibraries(JObject mergeTarget, IEnumerable<JProperty> libraries)
        {
            var specificTargetJson = (JObject)mergeTarget["libraries"];

            foreach (JProperty library in libraries)
                addToObject(specificTargetJson, library);

            markAsMerged(libraries, _mergedLibraryNames);
        }

        /// <summary>
        /// Lists the entries of the runtime target whose name matches exactly, apart from case and
        /// without trimming '/', that are not yet merged. When a filter is given, only names that
        /// are keys in it are kept. A null filter keeps every entry that is not yet merged.
        /// </summary>
        private List<JProperty> getUnmergedPackagesForChosenRuntimeTarget(JObject depsJson, Dictionary<string, string>? filter)
        {
            var results = new List<JProperty>();
            var specificTargetJson = (JObject)depsJson["targets"];
            var runtimeTargetName = getRuntimeTargetName(depsJson);

            foreach (var node in specificTargetJson.Children())
            {
                var targetNode = (JProperty)node;
                if (targetNode.Name.ToString().CompareCaseInsensitive(runtimeTargetName))
                {
                    foreach (var project in targetNode.Children())
                    {
                        foreach (var package in ((JObject)project).Children())
                        {
                            var packageData = (JProperty)package;
                            var pkgName = getPackageNameWithoutVersion(packageData.Name);

                            if (_mergedPackageNames.Contains(pkgName))
                                continue;

                            if (filter != null && !filter.ContainsKey(pkgName))
                                continue;

                            results.Add(packageData);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Reads runtimeTarget.name. A runtimeTarget object without a name property throws.
        /// </summary>
        private string getRuntimeTargetName(JObject depsJson)
        {
            foreach(JProperty property in ((JObject)depsJson["runtimeTarget"]).Children())
            {
                if (property.Name == "name")
                    return property.Value.ToString();
            }

            throw new Exception("Project deps file does not have a declared runtimeTarget");
        }

        /// <summary>
        /// Applies the same skip and filter rules as the package listing, but to the top-level
        /// libraries section.
        /// </summary>
        private List<JProperty> getUnmergedLibraries(JObject depsJson, Dictionary<string, string>? filter)
        {
            var librariesJson = (JObject)depsJson["libraries"];
            var results = new List<JProperty>();

            foreach (var child in librariesJson.Children())
            {
                var prop = (JProperty)child;
                var name = getPackageNameWithoutVersion(prop.Name);

                if (_mergedLibraryNames.Contains(name))
                    continue;

                if (filter != null && !filter.ContainsKey(name))
                    continue;

                results.Add(prop);
            }

            return results;
        }

        /// <summary>
        /// True when the declaration's runtime object has a key whose file name without extension
        /// matches assemblyName, ignoring case. For example, "lib/netstandard2.0/Foo.dll" yields
        /// "Foo".
        /// </summary>
        private bool declarationContainsRuntimeAssembly(JProperty declaration, string assemblyName)
        {
            if (!((declaration.Value as JObject)?["runtime"] is JObject runtimeTarget))
                return false;

            return runtimeTarget.Properties().Any(p => getRuntimeAssetAssemblyName(p.Name).CompareCaseInsensitive(assemblyName));
        }

        /// <summary>
        /// Looks across every target, not only the runtime target, for entries with exactly this
        /// versioned name whose runtime assets include any collocated assembly.
        /// </summary>
        private bool declarationContainsCollocatedRuntimeAssembly(JObject json, string libraryName, HashSet<string> collocatedAssemblies)
        {
            if (!(json["targets"] is JObject targets))
                return false;

            return targets.Properties().SelectMany(p => p.Value is JObject o ? o.Properties() : Enumerable.Empty<JProperty>()).Where(p => p.Name.CompareCaseInsensitive(libraryName)).Any(p => collocatedAssemblies.Any(a => declarationContainsRuntimeAssembly(p, a)));
        }

        private string getRuntimeAssetAssemblyName(string runtimeAssetPath) => Path.GetFileNameWithoutExtension(runtimeAssetPath.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// A library of an excluded type is kept when its base name is in the given set, or when
        /// any of its target declarations ships one of those assemblies. Otherwise it is removed,
        /// together with every target entry of the same base name in any version.
        /// </summary>
        private void stripDeclarationsThatShouldNotBeMerged(JObject json, HashSet<string> projectsWithCollocatedAssembly)
        {
            var removals = new List<JToken>();

            var libraries = (JObject)json["libraries"];
            var projectsMatching = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var projectEntry in libraries.Children())
            {
                var libraryProperty = (JProperty)projectEntry;

                foreach (JObject libraryData in libraryProperty.Children())
                {
                    foreach (JProperty libraryDataProperty in libraryData.Children().OfType<JProperty>())
                    {
                        if (libraryDataProperty.Name == "type" && _libraryTypesExcludedFromMerge.Contains(libraryDataProperty.Value.ToString()))
                        {
                            var packageName = getPackageNameWithoutVersion(libraryProperty.Name);

                            // The set passed here holds assembly names, so a library is kept when
                            // its base name equals a collocated assembly.
                            if (!projectsWithCollocatedAssembly.Contains(packageName))
                            {
                                if (!declarationContainsCollocatedRuntimeAssembly(json, libraryProperty.Name, projectsWithCollocatedAssembly))
                                {
                                    removals.Add(libraryProperty);
                                    projectsMatching.Add(packageName);
                                }
                            }
                        }
                    }
                }
            }

            foreach (var target in ((JObject)json["targets"]).Children())
            {
                foreach (var targetProject in target.Children())
                {
                    foreach (var targetProperty in targetProject.Children())
                    {
                        if (projectsMatching.Contains(getPackageNameWithoutVersion(((JProperty)targetProperty).Name)))
                        {
                            removals.Add(targetProperty);
                        }
                    }
                }
            }

            // Removals are collected first and done afterwards, because removing while walking
            // would change the collections being enumerated.
            foreach (var token in removals)
                token.Remove();
        }

        /// <summary>
        /// First retypes "reference" libraries whose base name is a collocated project as
        /// "project". Then it gives each target entry named like a secondary file's assembly that
        /// file's recorded dependencies, unless the entry already has a dependencies property.
        /// </summary>
        private void convertAssemblyReferencesIntoProjects(JObject json, HashSet<string> collocatedProjects, Dictionary<string, Dictionary<string, string>> dependencyProjectDependenciesByName)
        {
            var libraries = (JObject)json["libraries"];

            foreach (var projectEntry in libraries.Children())
            {
                var projectProperty = (JProperty)projectEntry;

                foreach (JObject library in projectProperty.Children())
                {
                    foreach (JProperty library2 in library.Children().OfType<JProperty>())
                    {
                        if (library2.Name == "type" && library2.Value.ToString() == "reference")
                        {
                            var packageName = getPackageNameWithoutVersion(projectProperty.Name);

                            if (collocatedProjects.Contains(packageName))
                                library2.Value = "project";
                        }
                    }
                }
            }

            foreach (var target in ((JObject)json["targets"]).Children())
            {
                foreach (var targetProject in target.Children())
                {
                    foreach (JProperty package in targetProject.Children())
                    {
                        var packageDependencies = dependencyProjectDependenciesByName.TryGet(getPackageNameWithoutVersion(package.Name));

                        // A missing map gives null, and null > 0 is false, so no dependencies node
                        // is added.
                        if (packageDependencies?.Count > 0 && !checkPackageContains(package, "dependencies"))
                        {
                            var jsonData = new StringBuilder("{");
                            bool first = true;

                            foreach (var depPair in packageDependencies)
                            {
                                if (first)
                                    first = false;
                                else
                                    jsonData.Append(",");

                                // For example, the map {"Bar": "1.0.0"} builds the text
                                // {\r\n"Bar": "1.0.0"}, which is then parsed into an object.
                                jsonData.Append("\r\n\"" + depPair.Key + "\": \"" + depPair.Value + "\"");
                            }

                            jsonData.AppendLine("}");

                            addPackageDeclaration(package, new JProperty("dependencies", JToken.Parse(jsonData.ToString())));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The name must contain '/'. The text before the first '/' is returned, so "Foo/1.2.3"
        /// gives "Foo", and a name without '/' makes Substring throw.
        /// </summary>
        private string getPackageNameWithoutVersion(string packageName) => packageName.Substring(0, packageName.IndexOf('/'));
    }
}

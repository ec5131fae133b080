/*
 * Loads a NuGet project assets JSON file, removes its project-reference entries, and keeps the
 * result as a Content string that can be rewritten and handed to the compiler-side
 * ProjectAssetsJson. Loading happens in the constructor unless the file is flagged missing, in
 * which case Content stays null and FindRuntimeAssemblies, ParsePackageDependencies and
 * RemapNugetPackageDirectories return at once. The parsed JObject is not serialized, so after
 * deserialization the Json property reparses Content on first use, while the package folder list
 * taken at load travels with the object. RemapNugetPackageDirectories rewrites those folder paths
 * directly in the Content text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using CompilerProjectAssetsJson = nCrunch.Compiler.ProjectAssetsJson;

namespace nCrunch.Core.BuildManagement
{
    [Serializable]
	public class ProjectAssetsJson
	{
		/// <summary>
		/// Names of the packageFolders entries, kept as written in the file; null when IsMissing,
		/// which the remap method guards against.
		/// </summary>
		private List<string> _nugetPackageDirectories;

        /// <summary>
        /// Excluded from serialization; the Json property rebuilds it from Content when needed.
        /// </summary>
        [NonSerialized]
        private JObject _json;

        public ProjectAssetsJson(FilePath projectAssetsJsonFilePathOnClient, bool isMissing)
        {
            FilePathOnClient = projectAssetsJsonFilePathOnClient;
            if (isMissing)
            {
                IsMissing = true;
                return;
            }

            loadProjectAssetsJson();
        }

		public bool IsMissing { get; }

		public FilePath FilePathOnClient { get; }

		public Hash Hash { get; set; }

		public FilePath FilePathInWorkspace { get; private set; }

		public string Content { get; private set; }

        /// <summary>
        /// Returns the JObject parsed at load, or, when deserialization left _json null, parses
        /// Content once and caches it.
        /// </summary>
        protected JObject Json => _json ?? (_json = JObject.Parse(Content));
        
        public string[] FindRuntimeAssemblies(string platformName, string packageName, string packageVersion)
        {
            if (IsMissing)
            {
                // A missing file yields an empty array, whereas a loaded file with no matching
                // package or no runtime section yields null at the end.
                return new string[0];
            }

            // Target keys take the form name/version, e.g. Foo and 1.2.3 give Foo/1.2.3; matching
            // is case-insensitive.
            var packageSearch = packageName + "/" + packageVersion;

            foreach (JProperty targetPackage in getTargetPackagesForPlatform(platformName))
            {
                if (targetPackage.Name.CompareCaseInsensitive(packageSearch))
                {
                    // targetPackage.First is the package's object value, whose runtime section
                    // lists assembly paths as property names; without one, the loop moves on to
                    // later matches.
                    var runtimeSection = targetPackage.First["runtime"];
                    if (runtimeSection != null)
                        return runtimeSection.Children().OfType<JProperty>().Select(p => p.Name).ToArray();
                }
            }

            return null;
        }

        private IEnumerable<JToken> getTargetPackagesForPlatform(string platformName)
        {
            // Each target property's value is an object whose properties are the packages, so the
            // middle loop visits that single value and the inner loop yields each package
            // property, lazily and only under targets whose name matches the platform
            // case-insensitively.
            var targets = (JObject) Json["targets"];
            foreach (JProperty target in targets.Children())
            {
                if (target.Name.CompareCaseInsensitive(platformName))
                {
                    foreach (var platformContainer in target.Children())
                    {
                        foreach (JProperty package in platformContainer.Children()) 
                        {
                            yield return package;
                        }
                    }
                }
            }
        }

        public IList<UserNugetPackageDependency> ParsePackageDependencies()
        {
            if (IsMissing)
            {
                return new List<UserNugetPackageDependency>();
            }

            var libraries = (JObject) Json["libraries"];
            var results = new List<UserNugetPackageDependency>();

            foreach (JProperty prop in libraries.Children())
            {
                // prop.Children().First() is the library's object value; scanning stops once its
                // type property reads package, so each package library is added once.
                foreach (JProperty depProperty in prop.Children().First().Children())
                {
                    if (depProperty.Name == "type" && depProperty.Value.ToString() == "package")
                    {
                        // Library keys are name/version, so split[0] is the package id and
                        // split[1] its version.
                        var split = prop.Name.Split('/');
                        var userPackage = UserNugetPackageDependency.GetFromCache(split[0], split[1]);
                        results.Add(userPackage);
                        break;
                    }
                }
            }
            return results;
        }

        private void loadProjectAssetsJson()
        {
            var content = FilePathOnClient.ReadContentAsString(Encoding.UTF8, false);

            _json = JObject.Parse(content);
            // Project-reference entries are removed before Content is captured, so neither Content
            // nor any later Json parse of it contains them.
            stripProjectReferencesFromJson(_json);

            var packageFolders = (JObject)_json["packageFolders"];
            var directories = new List<string>();

            foreach (JProperty prop in packageFolders.Children())
            {
                directories.Add(prop.Name);
            }
            _nugetPackageDirectories = directories;

            // Content is the re-serialized, stripped JSON rather than the original file text, so
            // its formatting may differ from the file.
            Content = _json.ToString();
        }

        private static void stripProjectReferencesFromJson(JObject json)
        {
            var targets = (JObject)json["targets"];

            // Matches are collected first and removed after all loops, because removing tokens
            // while enumerating their parent's children would change the collection
            // mid-enumeration.
            var projectTargets = new List<JToken>();

            foreach (var target in targets.Children())
            {
                foreach (var targetContent in target.Children())
                {
                    foreach (var dependency in targetContent.Children())
                    {
                        // dependency is a package property under a target; First is its object
                        // value, whose type decides whether it is a project reference.
                        if(dependency.First["type"].ToString() == "project")
                            projectTargets.Add(dependency);
                    }
                }
            }

            var libraries = (JObject)json["libraries"];
            
            foreach (var library in libraries.Children())
            {
                foreach (var childProperty in library.Children())
                {
                    foreach (var property in childProperty.Children().OfType<JProperty>())
                    {
                        if (property.Name == "type" && property.Value.ToString() == "project")
                        {
                            // The whole library property is removed, dropping the project from
                            // libraries as well as from targets.
                            projectTargets.Add(library);
                        }
                    }
                }
            }

            foreach (var projectTarget in projectTargets)
                projectTarget.Remove();
        }

        public void RemapNugetPackageDirectories(DirectoryPath newNugetPackageDirectory)
        {
            if (IsMissing)
            {
                return;
            }

            // Paths inside JSON text have each backslash escaped, so both sides are doubled to
            // match; e.g. C:\pkgs\ appears in Content as C:\\pkgs\\.
            var destinationDirectoryPath = newNugetPackageDirectory.AbsolutePath.Replace("\\", "\\\\");
            
            //Note: Originally this was a semantic remapping against the JSON, however this proved far too slow in certain cases.
            //Since the nuget dll path is always supplied as an absolute, this just replaces all known nuget directory occurrences in the project assets JSON.
            //This is much faster on huge projects with thousands of nuget dependencies and saves us in doing complex refactorings throughout the nuget hierarchy of files.
            foreach (var nugetPackageDirectory in _nugetPackageDirectories)
            {
                // Every occurrence anywhere in Content is replaced, not only in path fields, and
                // folders are processed in the order they appeared in packageFolders.
                Content = Content.Replace(nugetPackageDirectory.Replace("\\", "\\\\"), destinationDirectoryPath);
            }
        }
        
        public CompilerProjectAssetsJson ToCompiler()
        {
            // Hands over the current, possibly remapped, Content text rather than the parsed
            // object.
            return new CompilerProjectAssetsJson(Content, IsMissing, FilePathOnClient);
        }
	}
}

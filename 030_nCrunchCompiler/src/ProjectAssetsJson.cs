using System;
using System.Collections.Generic;
using System.IO;
using nCrunch.Common;
using nCrunch.Common.IO;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace nCrunch.Compiler
{
    [Serializable]
    public class ProjectAssetsJson
    {
        /// <summary>
        /// The paths that contain this project's own packages.
        /// </summary>
        private List<string> _nugetPackageDirectories;

        /// <summary>
        /// Excluded from serialization; Content carries the same data and the Json property
        /// reparses it on demand.
        /// </summary>
        [NonSerialized] private JObject json;

        /// <summary>
        /// Only set when the project.assets.json file is missing, i.e., this ProjectAssetsFile instance represents
        /// a project whose requirements have not been satisfied.
        /// </summary>
        private readonly bool isMissing;

        /// <summary>
        /// The path to this ProjectAssetsJsonFile on the client nCrunch instance.
        /// </summary>
        private readonly FilePath filePathOnClient;

        /// <summary>
        /// The hash of this ProjectAssetsJsonFile.
        /// </summary>
        private Hash hash;

        /// <summary>
        /// The path to this ProjectAssetsJsonFile within a workspace (on a worker).
        /// </summary>
        private FilePath filePathInWorkspace;

        /// <summary>
        /// The content of this ProjectAssetsJsonFile.
        /// </summary>
        private string content;

        public ProjectAssetsJson(FilePath projectAssetsJsonFilePathOnClient, bool isMissing)
        {
            this.filePathOnClient = projectAssetsJsonFilePathOnClient;
            // A missing file is never read, so Content, the Json and the package folder list stay
            // null.
            if (isMissing)
            {
                this.isMissing = true;
            }
            else
            {
                this.Read();
            }
        }

        /// <summary>
        /// A copy made from content already read (the engine's copy, handed to the build process).
        /// </summary>
        public ProjectAssetsJson(string content, bool isMissing, FilePath filePathOnClient)
        {
            this.content = content;
            this.isMissing = isMissing;
            this.filePathOnClient = filePathOnClient;
            if (!isMissing)
                _nugetPackageDirectories = ((JObject) this.Json["packageFolders"]).Properties().Select(p => p.Name).ToList();
        }

        /// <summary>
        /// True if this project.assets.json file is missing, i.e., this nCrunch project is missing an external
        /// requirement (typically, the nuget packages have not been restored).
        /// </summary>
        public bool IsMissing
        {
            get { return this.isMissing; }
        }

        /// <summary>
        /// The path to this ProjectAssetsJsonFile on the client nCrunch instance.
        /// </summary>
        public FilePath FilePathOnClient
        {
            get { return this.filePathOnClient; }
        }

        /// <summary>
        /// The hash of this ProjectAssetsJsonFile.
        /// </summary>
        public Hash Hash
        {
            get { return this.hash; }
            set { this.hash = value; }
        }

        /// <summary>
        /// The path to this ProjectAssetsJsonFile within a workspace (on a worker).
        /// </summary>
        public FilePath FilePathInWorkspace
        {
            get { return this.filePathInWorkspace; }
        }

        /// <summary>
        /// The content of this ProjectAssetsJsonFile.
        /// </summary>
        public string Content
        {
            get { return this.content; }
        }

        protected JObject Json
        {
            get
            {
                // The field is not serialized, so after deserialization it is rebuilt lazily from
                // Content.
                if (this.json == null)
                {
                    this.json = JObject.Parse(this.Content);
                }

                return this.json;
            }
        }

        /// <summary>
        /// Returns an empty array when the file is missing, but null when no matching
        /// platform/package entry or no "runtime" section is found. Callers must handle both.
        /// </summary>
        public string[] FindRuntimeAssemblies(string platformName, string packageName, string packageVersion)
        {
            if (this.IsMissing)
            {
                return new string[0];
            }

            JObject libraries = (JObject) this.Json["targets"];
            foreach (JProperty platform in libraries.Children())
            {
                if (platform.Name.CompareCaseInsensitive(platformName))
                {
                    foreach (var children in platform.Children())
                    {
                        // Keys under a platform take the form name/version, for example
                        // "Foo/1.2.0", and are matched case-insensitively.
                        string refString = packageName + "/" + packageVersion;

                        foreach (JProperty key in children.Children())
                        {
                            if (key.Name.CompareCaseInsensitive(refString))
                            {
                                JToken values = key.First["runtime"];
                                if (values != null)
                                {
                                    return values.Children().OfType<JProperty>().Select(p => p.Name).ToArray();
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }
        

        /// <summary>
        /// Only "libraries" entries whose "type" is "package" are returned. Each key is split at
        /// '/', so "Foo/1.2.0" gives name Foo and version 1.2.0. A key without a '/' would throw.
        /// </summary>
        public IList<UserNugetPackageDependency> ParsePackageDependencies()
        {
            if (this.IsMissing)
            {
                return new List<UserNugetPackageDependency>();
            }

            JObject libraries = (JObject)this.Json["libraries"];
            List<UserNugetPackageDependency> dependencies = new List<UserNugetPackageDependency>();
            foreach (JProperty libraryChildren in libraries.Children())
            {

                foreach (JProperty properties in libraryChildren.Children().First().Children())
                {
                    if (properties.Name == "type" && properties.Value.ToString() == "package")
                    {
                        string[] nvPair = libraryChildren.Name.ToString().Split('/');
                        UserNugetPackageDependency newDependency = UserNugetPackageDependency.GetFromCache(nvPair[0], nvPair[1]);
                        dependencies.Add(newDependency);
                        // Stops after the first matching "type" property so each library is added
                        // only once.
                        break;
                    }
                }

            }

            return dependencies;
        }

        /// <summary>
        /// Reads this ProjectAssetsJson from the client.
        /// </summary>
        private void Read()
        {
            // Reading order matters: project entries are stripped first, then package folders are
            // collected, then Content is taken from the stripped Json, so Content never holds
            // project entries.
            List<string> nugetPackageDirectories = new List<string>();

            this.json = JObject.Parse(this.FilePathOnClient.ReadContentAsString());
            Read(json);

            JObject packageFolders = (JObject) this.json["packageFolders"];
            foreach (JProperty packageChildren in packageFolders.Children())
            {
                nugetPackageDirectories.Add(packageChildren.Name);
            }

            _nugetPackageDirectories = nugetPackageDirectories;

            this.content = this.json.ToString();
        }

        /// <summary>
        /// Makes the given project.assets.json file lightweight by removing stuff we don't actually need.
        /// </summary>
        private static void Read(JObject assetsJson)
        {
            var libraries = (JObject)assetsJson["targets"];
            List<JToken> itemsToRemove = new List<JToken>();
            foreach (var children in libraries.Children())
            {
                foreach (var grandChildren in children.Children())
                {
                    foreach (var item in grandChildren.Children())
                    {
                        if (item.First["type"].ToString() == "project")
                        {
                            itemsToRemove.Add(item);
                        }
                    }
                }
            }

            var projects = (JObject)assetsJson["libraries"];
            foreach (JToken projectTokenChildren in projects.Children())
            {
                foreach (var projectChildren in projectTokenChildren.Children())
                {
                    foreach (var childrenProperty in projectChildren.Children().OfType<JProperty>())
                    {
                        if (childrenProperty.Name == "type" && childrenProperty.Value.ToString() == "project")
                        {
                            itemsToRemove.Add(projectTokenChildren);
                        }
                    }
                }
            }
         
            // Removal is deferred to this point because removing tokens while enumerating their
            // parents would break the enumeration.
            foreach (JToken item in itemsToRemove)
            {
                item.Remove();
            }
        }

        /// <summary>
        /// Derives the workspace path by rebasing the client path, and sets it even when the file
        /// is missing, so FilePathInWorkspace is set either way. In that case only the directory is
        /// created and no file is written.
        /// </summary>
        public void WriteToWorkspace(DirectoryPath originalProjectDirOnClient, DirectoryPath workspaceProjectDir)
        {
            FilePath newProjectAssetsJsonFilePath = this.FilePathOnClient.Rebase(originalProjectDirOnClient, workspaceProjectDir);
            newProjectAssetsJsonFilePath.Directory.EnsureExists();
            this.filePathInWorkspace = newProjectAssetsJsonFilePath;

            if (this.IsMissing)
            {
                return;    
            }

            newProjectAssetsJsonFilePath.WriteContent(this.content);
        }

        /// <summary>
        /// Replaces text in the serialized content, not in the parsed Json, so a Json value already
        /// parsed keeps the old folder paths. The folders are only read from a present file; on a
        /// missing file the list is null and this loop would throw.
        /// </summary>
        public void RemapNugetPackageDirectories(DirectoryPath newNugetPackageDirectory)
        {
            foreach (string oldNugetDirectory in _nugetPackageDirectories)
            {
                // Backslashes are doubled before matching, as they appear escaped in the
                // serialized content.
                string oldNugetStringFormattedForJson = oldNugetDirectory.Replace(@"\", @"\\");
                string newNugetStringFormattedForJson = newNugetPackageDirectory.AbsolutePath.Replace(@"\", "/");
                // A plain text replace, so the old folder string is swapped wherever it appears in
                // the content, not only under "packageFolders".
                this.content = this.content.Replace(oldNugetStringFormattedForJson, newNugetStringFormattedForJson);
            }
        }
    }
}

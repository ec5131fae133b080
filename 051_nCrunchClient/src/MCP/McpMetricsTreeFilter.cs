/*
 * Decides which projects and source files a metrics request covers. MatchesProject compares a
 * component's DteName with ProjectName. MatchesCodeMember tests a code member's file against each
 * entry of Paths, resolving relative entries against that member's own project directory. Validate
 * rejects empty entries, and rejects relative entries when no project name is given.
 */
using System;
using System.IO;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.IO;
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// Selects the project, directories or source files whose metrics are returned. Paths are
    /// combined with OR; a directory path selects the files under it.
    /// </summary>
    [Serializable]
    public class McpMetricsTreeFilter
    {
        [JsonProperty("projectName")]
        [McpToolParameter("Exact name of the project whose metrics are returned. Omit to include every project.")]
        public string ProjectName { get; set; }

        [JsonProperty("paths")]
        [McpToolParameter("Source files or directories whose metrics are returned, combined with OR. Absolute paths, or paths relative to the project directory when projectName is given. Omit to include every file.")]
        public string[] Paths { get; set; }

        public bool HasPathFilter => Paths != null && Paths.Length > 0;

        /// <summary>
        /// True when either part is set, so a project name with no paths still counts as a filter.
        /// </summary>
        public bool HasFilter => !ProjectName.IsEmptyOrNull() || HasPathFilter;

        public void Validate()
        {
            if (!HasPathFilter)
                return;

            if (Paths.Any(p => p.IsEmptyOrNull()))
                throw new UserException("codeFilter paths must not be empty");

            // Without a project name, a relative path would be resolved against the directory of
            // whichever project each code member belongs to.
            if (ProjectName.IsEmptyOrNull() && Paths.Any(p => !Path.IsPathRooted(p)))
                throw new UserException("codeFilter paths must be absolute unless projectName is given");
        }

        public bool MatchesProject(ModelComponent component)
        {
            // The comparison is exact and case-sensitive, and a null or empty ProjectName matches
            // every component.
            return ProjectName.IsEmptyOrNull() || component.DteName == ProjectName;
        }

        public bool MatchesCodeMember(ModelCodeMember codeMember)
        {
            if (!HasPathFilter)
                return true;

            var projectDirectory = codeMember.Component.SnapshotComponent.ProjFilePath.Directory;

            foreach (var path in Paths)
            {
                // Each entry is tried both as a file and as a directory, since it does not say
                // which: "Core/Parser.cs" matches that one file, and "Core" matches every file
                // below Core.
                var file = Path.IsPathRooted(path) ? FilePath.FromAbsolutePath(path) : projectDirectory.GetFile(path, false);
                var directory = Path.IsPathRooted(path) ? DirectoryPath.FromAbsolutePath(path) : projectDirectory.GetDirectory(path);

                if (codeMember.FilePath == file || codeMember.FilePath.IsContainedInDirectory(directory))
                    return true;
            }

            return false;
        }
    }
}

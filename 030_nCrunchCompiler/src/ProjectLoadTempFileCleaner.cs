using System;
using System.Linq;
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Compiler
{
    public class ProjectLoadTempFileCleaner
    {
        /// <summary>
        /// Removes only nCrunch's load-time temp files from the root project directory.
        /// Subdirectories of the project directory are not scanned.
        /// </summary>
        /// <param name="projectDirectory">Project root directory reported by MSBuild.</param>
        public void CleanProjectDirectory(DirectoryPath projectDirectory)
        {
            cleanDirectory(projectDirectory, false);
        }

        /// <summary>
        /// Resolves the unique set of directories containing load-only temporary files.
        /// </summary>
        /// <param name="projectDirectory">Project root directory reported by MSBuild.</param>
        /// <param name="query">Project semantics queried for intermediate output locations.</param>
        /// <param name="temporaryFileOutputDirectory">This project's nCrunch output directory.</param>
        /// <returns>The unique, non-null set of candidate directories for cleanup.</returns>
        public DirectoryPath[] GetIntermediateOutputDirectories(DirectoryPath projectDirectory, LoadTimeQuery query, DirectoryPath temporaryFileOutputDirectory)
        {
            // The set removes duplicates when the intermediate paths resolve to the same directory
            // as the output directory.
            var intermediateOutputDirectories = new HashSet<DirectoryPath> { temporaryFileOutputDirectory };

            foreach (var rawIntermediateOutputDirectory in new[] { query.BaseIntermediateOutputPath, query.IntermediateOutputPath })
            {
                try
                {
                    if (!string.IsNullOrEmpty(rawIntermediateOutputDirectory))
                    {
                        // Forward slashes are normalised before resolving; relative values resolve
                        // against the project directory.
                        intermediateOutputDirectories.Add(DirectoryPath.FromAbsoluteOrRelativePath(rawIntermediateOutputDirectory.Replace('/', '\\'), projectDirectory));
                    }
                }
                catch (Exception ex)
                {
                    // A path that cannot be resolved is logged and skipped, so the other
                    // candidates are still returned.
                    Logger.LogLine(LogVerbosity.Detailed, "Warning: Unable to resolve temporary project load directory '" + rawIntermediateOutputDirectory + "': " + ex);
                }
            }

            // Drops a null entry, such as a null output directory passed in by the caller.
            return intermediateOutputDirectories.Where(directory => directory != null).ToArray();
        }

        /// <summary>
        /// Cleans load-only temporary files from a resolved set of directories, in order.
        /// Subdirectories are scanned for any directory that is neither the project directory nor contains it.
        /// A directory nested within another such candidate is skipped, as that parent's scan already covers it.
        ///</summary>
        /// <param name="projectDirectory">Project root directory reported by MSBuild.</param>
        /// <param name="directories">Candidate directories to clean, including intermediate paths.</param>
        public void CleanIntermediateOutputDirectories(DirectoryPath projectDirectory, DirectoryPath[] directories)
        {
            foreach (var directory in directories.Distinct())
            {
                // Recursing from the project directory or any ancestor would walk the whole source
                // tree, so those are scanned at their top level only.
                var includeSubdirectories = directory != projectDirectory && !projectDirectory.IsContainedInDirectory(directory);
                // A directory inside another scanned candidate is skipped because that parent's
                // recursive scan reaches it; parents equal to or containing the project directory
                // do not count, since they are scanned without subdirectories.
                var wasCleanedByParent = directories.Any(parent => parent != directory && parent != projectDirectory && !projectDirectory.IsContainedInDirectory(parent) && directory.IsContainedInDirectory(parent));

                if (!wasCleanedByParent)
                    cleanDirectory(directory, includeSubdirectories);
            }
        }

        /// <summary>
        /// Removes load-only nCrunchTemp_* temporary files from the specified directory tree.
        /// </summary>
        /// <param name="directory">Root directory to search for temporary files.</param>
        /// <param name="includeSubdirectories">Whether nested directories should also be scanned.</param>
        private void cleanDirectory(DirectoryPath directory, bool includeSubdirectories)
        {
            try
            {
                if (!directory.Exists())
                    return;

                // The wildcard only narrows the listing; each name is still checked in full before
                // deletion.
                foreach (var file in directory.GetFiles("nCrunchTemp_*"))
                {
                    if (isTemporaryBuildFile(file.GetFileName()))
                    {
                        try
                        {
                            // A failed delete is logged and the loop continues with the remaining
                            // files.
                            file.Delete(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogLine(LogVerbosity.Detailed, "Warning: Unable to remove temporary project load file '" + file + "': " + ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogLine(LogVerbosity.Detailed, "Warning: Unable to scan for temporary project load files in '" + directory + "': " + ex);
            }

            // Subdirectories are scanned even if the file scan failed, and each subdirectory
            // failure is contained in its own recursive call.
            if (includeSubdirectories)
            {
                try
                {
                    foreach (var subDirectory in directory.GetDirectories())
                        cleanDirectory(subDirectory, true);
                }
                catch (Exception ex)
                {
                    Logger.LogLine(LogVerbosity.Detailed, "Warning: Unable to scan temporary project load subdirectories in '" + directory + "': " + ex);
                }
            }
        }

        /// <summary>
        /// Recognises load-only temporary files by their name.
        /// </summary>
        /// <param name="fileName">File name to inspect.</param>
        /// <remarks>
        /// Temporary files are named as nCrunchTemp_&lt;guid&gt;.&lt;extension&gt;,
        /// where the GUID is written in its hyphenated form.
        /// </remarks>
        private bool isTemporaryBuildFile(string fileName)
        {
            const string prefix = "nCrunchTemp_";
            // The length check also guarantees the index read next is in range; with a
            // 36-character GUID the name must be longer than 48 characters, and character 48 must
            // be the dot before the extension.
            if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || fileName.Length <= prefix.Length + Guid.Empty.ToString().Length || fileName[prefix.Length + Guid.Empty.ToString().Length] != '.')
                return false;

            try
            {
                var guidText = fileName.Substring(prefix.Length, Guid.Empty.ToString().Length);
                var value = new Guid(guidText);
                // Reformatting to "D" rejects text that Guid accepts but is not hyphenated form,
                // such as braces or parentheses, so only names this format would produce match.
                return value.ToString("D").Equals(guidText, StringComparison.OrdinalIgnoreCase);
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}

/*
 * Registers a fixed set of queries against a project's build and exposes their answers as
 * properties. The constructor hands every query element to a BuildQuery and writes it into the
 * supplied build XML at once, so this object must exist before that XML is used for a build. After
 * the build, ExtractQueryResultsFromBuildMessages passes the build's messages to the same
 * BuildQuery, and each element's callback assigns one property. The properties are set only
 * through those callbacks, so they hold nothing until extraction has run.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Compiler.BuildDataExtraction;

namespace nCrunch.Compiler
{
    internal class BuildTimeQuery
    {
        private readonly BuildQuery _query;

        public BuildTimeQuery(BuildXml buildXml, DirectoryPath projectDir)
        {
            // Expression elements yield one string, multi elements a list and copied-file elements
            // content files; reference-style paths are resolved against projectDir when relative,
            // while framework directories are taken as absolute.
            _query = new BuildQuery(
                new ExpressionQueryElement(result => OutputFilePath = result, "$(OutDir)$(TargetName)$(TargetExt)"),
                new ExpressionQueryElement(result => Configuration = result, "$(Configuration)"),
                new ExpressionQueryElement(result => TargetName = result, "$(TargetName)"),
                new MultiQueryElement(
                    result => TargetFrameworkDirectories = result.Select(DirectoryPath.FromAbsolutePath).ToArray(),
                    "$TargetFrameworkDirectory"),
                new MultiQueryElement(
                    result => AssemblyReferencePaths = result.Select(r => FilePath.FromAbsoluteOrRelativePath(r, projectDir)).ToArray(),
                    "ReferencePath"),
                new MultiQueryElement(
                    result => ReferenceCopyLocalPaths = result.Select(r => FilePath.FromAbsoluteOrRelativePath(r, projectDir)).ToArray(),
                    "ReferenceCopyLocalPaths"),
                new MultiQueryElement(
                    result => TargetPathWithTargetPlatformMoniker = result.Select(r => FilePath.FromAbsoluteOrRelativePath(r, projectDir)).ToArray(),
                    "TargetPathWithTargetPlatformMoniker"),
                new CopiedFilesQueryElement(
                    result => CopyAlwaysResources = result,
                    "_SourceItemsToCopyToOutputDirectoryAlways",
                    projectDir
                ),
                new CopiedFilesQueryElement(
                    result => CopyNewerResources = result,
                    "_SourceItemsToCopyToOutputDirectory",
                    projectDir
                ),
                new CopiedFilesQueryElement(
                    result => CopyToOutputDirectoryItems = result,
                    "AllItemsFullPathWithTargetPath",
                    projectDir
                )
            );

            _query.WriteQueryToBuildXml(buildXml, string.Empty);
        }

        public void ExtractQueryResultsFromBuildMessages(IList<string> buildMessages)
        {
            _query.ExtractQueryResultsFromBuildMessages(buildMessages);
        }

        /// <summary>
        /// Filled from _SourceItemsToCopyToOutputDirectoryAlways; the next two come from
        /// _SourceItemsToCopyToOutputDirectory and AllItemsFullPathWithTargetPath.
        /// </summary>
        public IList<CopiedContentFile> CopyAlwaysResources { get; private set; }
        public IList<CopiedContentFile> CopyNewerResources { get; private set; }
        public IList<CopiedContentFile> CopyToOutputDirectoryItems { get; private set; }
        public FilePath[] TargetPathWithTargetPlatformMoniker { get; private set; }
        public FilePath[] AssemblyReferencePaths { get; private set; }
        public FilePath[] ReferenceCopyLocalPaths { get; private set; }
        /// <summary>
        /// Kept as the raw expansion of $(OutDir)$(TargetName)$(TargetExt), not converted to a
        /// FilePath.
        /// </summary>
        public string OutputFilePath { get; private set; }
        public string TargetName { get; private set; }
        public string Configuration { get; private set; }
        public DirectoryPath[] TargetFrameworkDirectories { get; private set; }
    }
}

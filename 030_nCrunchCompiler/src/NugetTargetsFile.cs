/*
 * Loads a NuGet targets file as UTF-8 text and can rewrite its Import paths so that absolute
 * package-root prefixes become $(NuGetPackageRoot). It can then write the text under the same file
 * name into another directory. The constructor reads the content and FixUpPackageRoot replaces it.
 * WriteToDirectory writes whatever content is current, so the rewrite appears only if it ran
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    [Serializable]
    public class NugetTargetsFile
    {
        /// <summary>
        /// The only mutable state, carried along when the object is serialized.
        /// </summary>
        private string _content;

        public NugetTargetsFile(FilePath targetsFilePathOnClient)
        {
            FilePathOnClient = targetsFilePathOnClient;
            _content = targetsFilePathOnClient.ReadContentAsString(Encoding.UTF8, false);
        }

        public FilePath FilePathOnClient { get; private set; }

        public void FixUpPackageRoot(IList<DirectoryPath> knownLocalPackageRoots)
        {
            var targetsDoc = XDocument.Parse(_content);
            // Only ImportGroup elements directly under the root are matched, by local name so any
            // namespace fits.
            var importElements = targetsDoc.Root.Elements().Where(e => e.Name.LocalName == "ImportGroup");

            foreach (var importGroup in importElements)
            {
                var imports = importGroup.Elements().Where(e => e.Name.LocalName == "Import");
                foreach (var xImport in imports)
                {
                    var projectAttribute = xImport.Attributes().FirstOrDefault(a => a.Name == "Project");
                    var conditionAttribute = xImport.Attributes().FirstOrDefault(a => a.Name == "Condition");
                    if (projectAttribute != null)
                    {
                        foreach (var knownLocalRoot in knownLocalPackageRoots)
                        {
                            // Matching includes the trailing backslash, for example root C:\pkgs
                            // turns C:\pkgs\foo\build\foo.targets into
                            // $(NuGetPackageRoot)foo\build\foo.targets; the match is
                            // case-sensitive.
                            projectAttribute.Value = projectAttribute.Value.Replace(knownLocalRoot.AbsolutePath + @"\", @"$(NuGetPackageRoot)");
                            if (conditionAttribute != null)
                                conditionAttribute.Value = conditionAttribute.Value.Replace(knownLocalRoot.AbsolutePath + @"\", @"$(NuGetPackageRoot)");
                        }
                    }
                }
            }

            // The content is reserialized from the parsed tree, so its formatting may differ from
            // the original text.
            _content = targetsDoc.ToString();
        }

        public void WriteToDirectory(DirectoryPath dir)
        {
            // The file is written as UTF-8 without a byte order mark.
            dir.GetFile(FilePathOnClient.GetFileName(), false).WriteContent(_content, new UTF8Encoding(false), false);
        }
    }
}

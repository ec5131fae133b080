/*
 * Holds the text of a NuGet-generated .props file, read on the client. Import paths under known
 * local package roots are rewritten to $(NuGetPackageRoot), and the result is written into a
 * workspace directory. FixUpPackageRoot must run before WriteToDirectory for the rewrite to appear
 * in the written file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// The NuGet-generated .props file of a project, carried to the build with its package roots
    /// made relative to $(NuGetPackageRoot), as NugetTargetsFile does for the .targets file.
    /// </summary>
    [Serializable]
    public class NugetPropsFile
    {
        /// <summary>
        /// The file's text is kept in this field, so it travels with a serialised instance and no
        /// later read of the client path is needed.
        /// </summary>
        private string _content;

        public NugetPropsFile(FilePath propsFilePathOnClient)
        {
            FilePathOnClient = propsFilePathOnClient;
            _content = propsFilePathOnClient.ReadContentAsString(Encoding.UTF8, false);
        }

        public FilePath FilePathOnClient { get; private set; }

        public void FixUpPackageRoot(IList<DirectoryPath> knownLocalPackageRoots)
        {
            // Only Import elements nested in top-level ImportGroup elements are rewritten; imports
            // found elsewhere keep their paths.
            var propsDoc = XDocument.Parse(_content);
            var importElements = propsDoc.Root.Elements().Where(e => e.Name.LocalName == "ImportGroup");

            foreach (var importGroup in importElements)
            {
                var imports = importGroup.Elements().Where(e => e.Name.LocalName == "Import");
                foreach (var xImport in imports)
                {
                    // Attributes are matched by unqualified name. An Import without a Project
                    // attribute is left alone, even if it has a Condition.
                    var projectAttribute = xImport.Attributes().FirstOrDefault(a => a.Name == "Project");
                    var conditionAttribute = xImport.Attributes().FirstOrDefault(a => a.Name == "Condition");
                    if (projectAttribute != null)
                    {
                        foreach (var knownLocalRoot in knownLocalPackageRoots)
                        {
                            // This is a case-sensitive text replacement of the root plus a
                            // backslash. With root "D:\pkgs", "D:\pkgs\foo\1.0\build\foo.props"
                            // becomes "$(NuGetPackageRoot)foo\1.0\build\foo.props".
                            projectAttribute.Value = projectAttribute.Value.Replace(knownLocalRoot.AbsolutePath + @"\", @"$(NuGetPackageRoot)");
                            if (conditionAttribute != null)
                                conditionAttribute.Value = conditionAttribute.Value.Replace(knownLocalRoot.AbsolutePath + @"\", @"$(NuGetPackageRoot)");
                        }
                    }
                }
            }

            // The rewritten document replaces the held text, so a second call rewrites the
            // already-rewritten content.
            _content = propsDoc.ToString();
        }

        public void WriteToDirectory(DirectoryPath dir)
        {
            // The file keeps the client file name and is written as UTF-8 without a byte order
            // mark.
            dir.GetFile(FilePathOnClient.GetFileName(), false).WriteContent(_content, new UTF8Encoding(false), false);
        }
    }
}

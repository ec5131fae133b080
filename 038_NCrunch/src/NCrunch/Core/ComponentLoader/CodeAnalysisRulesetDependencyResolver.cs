/*
 * Collects the files that a code analysis ruleset pulls in through Include elements under the
 * first RuleSet element of its document. The public method checks the path. It then reads and
 * parses the XML and resolves each include relative to the ruleset's directory. A directory
 * include adds every .dll below it, and a file include adds the file only if it exists. Any
 * failure is logged and gives an empty list.
 */
namespace nCrunch.Core.ComponentLoader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    using nCrunch.Common;

    public class CodeAnalysisRulesetDependencyResolver
    {
        /// <summary>
        /// Both predicates compare local element names only, ignoring namespace and case.
        /// </summary>
        private static readonly Func<XElement, bool> _findDependents = _ => string.Compare(_.Name.LocalName, "RuleSet", StringComparison.CurrentCultureIgnoreCase) == 0;
        private static readonly Func<XElement, bool> _findIncludes = _ => string.Compare(_.Name.LocalName, "Include", StringComparison.CurrentCultureIgnoreCase) == 0;
        public IList<string> ResolveAnalysisRulesetDependencies(string rulesetFilePath)
        {
            // An empty or null path, or a file that does not exist, gives an empty array instead
            // of an error.
            if (rulesetFilePath.IsEmptyOrNull())
                return new string[0];

            if (!File.Exists(rulesetFilePath))
                return new string[0];

            try
            {
                return ResolveIncludesList(rulesetFilePath);
            }
            catch (Exception ex)
            {
                // Any exception from reading, parsing or enumerating is logged and then falls
                // through to an empty result.
                ServiceLocator.Get<IErrorLogger>().LogException(ex, ErrorCategory.Framework);
            }

            return new string[0];
        }

        private IList<string> ResolveIncludesList(string path)
        {
            string xml;
            List<string> result = new List<string>();

            using (StreamReader reader = new StreamReader(path))
                xml = reader.ReadToEnd();

            XDocument document;
            // DTDs are ignored and no XmlResolver is set, so external references are not fetched
            // while parsing.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml), settings))
                document = XDocument.Load(xmlReader);

            // First throws if the document has no element. The caller's catch handles that case.
            XElement root = document.Elements().First();

            // Only the root's children are searched, and only the first matching RuleSet is used.
            XElement ruleset = root.Elements().FirstOrDefault(_findDependents);

            if (ruleset == null)
                return result;

            string directory = Path.GetDirectoryName(path);

            foreach (XElement include in ruleset.Elements().Where(_findIncludes))
            {
                string includeFilePath = include.Value;

                if (includeFilePath.IsEmptyOrNull())
                    continue;

                // Paths are joined with a backslash to the ruleset's own directory. For example,
                // "sub\x.ruleset" in C:\r becomes C:\r\sub\x.ruleset.
                ResolveIncludePaths(result, directory + @"\" + include.Value);
            }

            return result;
        }

        private void ResolveIncludePaths(IList<string> originalPaths, string paths)
        {
            // A trailing backslash or an existing directory is treated as a folder. Every .dll in
            // it and its subfolders is added.
            if(paths.EndsWith("\\") || Directory.Exists(paths))
            {
                foreach (string dll in Directory.GetFiles(paths, "*.dll", SearchOption.AllDirectories))
                    originalPaths.Add(dll);

                return;
            }

            // Other paths are added only when the file exists. Otherwise they are skipped without
            // any notice.
            if (File.Exists(paths))
                originalPaths.Add(paths);
        }
    }
}

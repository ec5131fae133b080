using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// The XML of an MSBuild project, with the imports held in memory beside it. The edits made
    /// for NCrunch builds (targets, imports, items) are made on the parsed document and written
    /// back to Xml.
    /// </summary>
    [Serializable]
    public class BuildXml
    {
        private readonly bool _isUTF16;

        public BuildXml(string xml)
            : this(xml, null)
        {
        }

        public BuildXml(string xml, InMemoryBuildImport[] inMemoryBuildImports)
        {
            Xml = xml;
            InMemoryBuildImports = inMemoryBuildImports ?? new InMemoryBuildImport[0];
        }

        /// <summary>
        /// Reads the encoding from the byte order mark, UTF-8 when there is none.
        /// </summary>
        public BuildXml(byte[] content)
        {
            var isUTF16 = content.Length >= 2 && ((content[0] == 0xFF && content[1] == 0xFE) || (content[0] == 0xFE && content[1] == 0xFF));
            Encoding encoding = isUTF16 ? (content[0] == 0xFF ? Encoding.Unicode : Encoding.BigEndianUnicode) : Encoding.UTF8;
            var preambleLength = isUTF16 ? 2 : (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF ? 3 : 0);

            _isUTF16 = isUTF16;
            Xml = encoding.GetString(content, preambleLength, content.Length - preambleLength);
            InMemoryBuildImports = new InMemoryBuildImport[0];
        }

        public string Xml { get; private set; }

        public InMemoryBuildImport[] InMemoryBuildImports { get; private set; }

        public bool IsUTF16()
        {
            return _isUTF16;
        }

        /// <summary>
        /// Property functions such as $([System.IO.Path]::Combine(...)) call static methods.
        /// </summary>
        public bool LikelyContainsStaticMethodCalls()
        {
            return Xml.Contains("$([");
        }

        /// <summary>
        /// Puts the values of the project location properties in place of the properties, so the
        /// project evaluates as it would at the given path wherever it is built from.
        /// </summary>
        public void ReplaceBuiltInMSBuildPropertiesWithValues(FilePath projectFilePath)
        {
            var directory = projectFilePath.Directory.AbsolutePath;
            if (!directory.EndsWith("\\") && !directory.EndsWith("/"))
                directory += System.IO.Path.DirectorySeparatorChar;

            var values = new[]
            {
                Tuple.Create("MSBuildProjectDirectory", projectFilePath.Directory.AbsolutePath),
                Tuple.Create("MSBuildThisFileDirectory", directory),
                Tuple.Create("MSBuildProjectFullPath", projectFilePath.AbsolutePath),
                Tuple.Create("MSBuildThisFileFullPath", projectFilePath.AbsolutePath),
                Tuple.Create("MSBuildProjectFile", projectFilePath.GetFileName()),
                Tuple.Create("MSBuildThisFile", projectFilePath.GetFileName()),
                Tuple.Create("MSBuildProjectName", projectFilePath.GetExtensionlessFileName()),
                Tuple.Create("MSBuildThisFileName", projectFilePath.GetExtensionlessFileName())
            };

            var xml = Xml;
            foreach (var value in values)
                xml = Regex.Replace(xml, @"\$\(\s*" + value.Item1 + @"\s*\)", value.Item2.Replace("$", "$$"), RegexOptions.IgnoreCase);

            Xml = xml;
        }

        /// <summary>
        /// Adds the target after the project's default targets, so it runs once they are built.
        /// </summary>
        public void AddDefaultBuildTarget(string targetName)
        {
            edit(project =>
            {
                var defaultTargets = (string) project.Attribute("DefaultTargets");
                project.SetAttributeValue("DefaultTargets", string.IsNullOrEmpty(defaultTargets) ? "Build;" + targetName : defaultTargets + ";" + targetName);
            });
        }

        /// <summary>
        /// The script is the XML body of the target.
        /// </summary>
        public void AddTargetScript(string targetName, string dependsOnTargets, string script)
        {
            edit(project =>
            {
                var ns = project.Name.Namespace;
                var target = XElement.Parse("<Target xmlns='" + ns.NamespaceName + "'>" + script + "</Target>");
                // The namespace is the project's; the declaration itself is not repeated on the target.
                target.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                target.SetAttributeValue("Name", targetName);
                if (!string.IsNullOrEmpty(dependsOnTargets))
                    target.SetAttributeValue("DependsOnTargets", dependsOnTargets);
                project.Add(target);
            });
        }

        /// <summary>
        /// A relative path is taken from the project's directory, as MSBuild does.
        /// </summary>
        public void AddImport(string importProjectPath)
        {
            edit(project => project.Add(new XElement(project.Name.Namespace + "Import", new XAttribute("Project", importProjectPath))));
        }

        /// <summary>
        /// An empty condition adds the item unconditionally.
        /// </summary>
        public void AddItem(string itemName, string include, string condition)
        {
            edit(project =>
            {
                var ns = project.Name.Namespace;
                var item = new XElement(ns + itemName, new XAttribute("Include", include));
                if (!string.IsNullOrEmpty(condition))
                    item.SetAttributeValue("Condition", condition);
                project.Add(new XElement(ns + "ItemGroup", item));
            });
        }

        private void edit(Action<XElement> editProject)
        {
            var document = XDocument.Parse(Xml, LoadOptions.PreserveWhitespace);
            editProject(document.Root);
            Xml = (document.Declaration != null ? document.Declaration + Environment.NewLine : string.Empty) + document.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The same project text with the same in-memory imports.
        /// </summary>
        public bool IsSameAs(BuildXml other)
        {
            if (other == null || other.Xml != Xml || other.InMemoryBuildImports.Length != InMemoryBuildImports.Length)
                return false;

            return InMemoryBuildImports.Zip(other.InMemoryBuildImports, (a, b) => a.ImportFilePath == b.ImportFilePath && a.Xml == b.Xml).All(same => same);
        }

        public override bool Equals(object obj)
        {
            return IsSameAs(obj as BuildXml);
        }

        public override int GetHashCode()
        {
            return Xml.GetHashCode();
        }

        public override string ToString()
        {
            return Xml;
        }
    }
}

/*
 * Wraps a BuildXml, parses its text into an XDocument once, and answers queries about the project
 * file: the tools version, the Import project expressions, the candidate UsingTask assembly files
 * and the target frameworks. Most queries run lazily on first read and cache their result in a
 * field. ParseTargetFrameworks is the exception and re-walks the document on every call. Clone
 * re-parses from the original XML text and in-memory imports rather than sharing the parsed
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using nCrunch.Compiler;
using nCrunch.Common;

namespace nCrunch.Core.ComponentLoader
{
    public class ParsedBuildXml
    {
        #region Fields

        private readonly XDocument _doc;
        /// <summary>
        /// Null until ToolsVersion is first read.
        /// </summary>
        private DotNetClassicFrameworkVersion? _toolsVersion;
        /// <summary>
        /// Null until ImportExpressions is first read; the fill method assigns it.
        /// </summary>
        private List<string> _importExpressions;
        /// <summary>
        /// Null until PossibleUsedTaskFiles is first read; the fill method assigns it.
        /// </summary>
        private IList<string> _possibleUsedTaskFiles;

        #endregion

        public ParsedBuildXml(BuildXml buildXml)
        {
            Xml = buildXml;

            try
            {
                _doc = XDocument.Parse(buildXml.Xml);
            }
            catch ( System.Xml.XmlException )
            {
                // XDocument can have problems with UTF-16 strings.
                // We encode as UTF-8 and then decode as UTF-16 to work around issues with UTF-16.
                var xmlText = Encoding.Unicode.GetString(Encoding.UTF8.GetBytes(buildXml.Xml));
                // If this second parse also fails, the exception escapes the constructor.
                _doc = XDocument.Parse(xmlText);
            }
        }

        #region Properties

        public BuildXml Xml { get; private set; }

        public DotNetClassicFrameworkVersion ToolsVersion
        {
            get
            {
                if ( !_toolsVersion.HasValue )
                    _toolsVersion = parseToolsVersion();
                return _toolsVersion.Value;
            }
        }

        public IList<string> PossibleUsedTaskFiles
        {
            get
            {
                if ( _possibleUsedTaskFiles == null )
                    parseUsingExpressions();

                return _possibleUsedTaskFiles;
            }
        }

        public List<string> ImportExpressions
        {
            get
            {
                if ( _importExpressions == null )
                    parseImportDependencies();
                return _importExpressions;
            }
        }

        #endregion

        public string[] ParseTargetFrameworks()
        {
            if (_doc == null)
                return new string[0];

            // The check is a case-insensitive search of the raw text, so any occurrence of this
            // tag, even inside a comment, yields no frameworks.
            if (Xml.Xml.ContainsCaseInsensitive("<TargetFrameworkVersion>"))
                return new string[0];

            var result = new List<string>();

            // Only PropertyGroup elements that are direct children of the root are examined;
            // nested groups are not seen.
            var propertyGroups = _doc.Root.Elements().Where(element => element.Name.LocalName.CompareCaseInsensitive("PropertyGroup"));

            foreach (var propertyGroup in propertyGroups)
            {
                foreach (var element in propertyGroup.Elements())
                {
                    // The plural form is split on semicolons and trimmed, e.g. "net6.0; net48"
                    // gives "net6.0" and "net48"; the singular value is added untrimmed.
                    if (element.Name.LocalName.CompareCaseInsensitive("TargetFrameworks"))
                        result.AddRange(element.Value.Split(';').Select(s => s.Trim()).ToArray());

                    if (element.Name.LocalName.CompareCaseInsensitive("TargetFramework"))
                        result.Add(element.Value);

                }
            }

            // Drops a literal reference to the TargetFrameworks property, which would otherwise
            // appear as a framework name.
            result.RemoveAll(f => f.CompareCaseInsensitive("$(TargetFrameworks)"));

            // Duplicates that differ only in case collapse to the first spelling seen.
            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public ParsedBuildXml Clone()
        {
            return new ParsedBuildXml(new BuildXml(Xml.Xml, Xml.InMemoryBuildImports));
        }

        #region Parsing Implementation

        private DotNetClassicFrameworkVersion parseToolsVersion()
        {
            // Only "4.0" and "12.0", matched exactly, map to Framework_4_0; a missing attribute,
            // "3.5" and any other value all give Framework_2_0.
            var toolsVersionAttribute = _doc.Root.Attributes().FirstOrDefault(attribute => attribute.Name == "ToolsVersion");

            if (toolsVersionAttribute == null)
                return DotNetClassicFrameworkVersion.Framework_2_0;

            if ( toolsVersionAttribute.Value == "3.5" )
                return DotNetClassicFrameworkVersion.Framework_2_0;

            if ( toolsVersionAttribute.Value == "4.0" || toolsVersionAttribute.Value == "12.0" )
                return DotNetClassicFrameworkVersion.Framework_4_0;

            return DotNetClassicFrameworkVersion.Framework_2_0;
        }

        private void parseImportDependencies()
        {
            _importExpressions = new List<string>();

            // Matches direct children of the root by exact-case local name, so Import elements
            // nested in other elements are not collected.
            var elements = from element in _doc.Root.Elements()
                           where element.Name.LocalName == "Import"
                           select element;

            foreach (var element in elements)
            {
                var importAttribute = element.Attribute("Project");
                if (importAttribute == null)
                    continue;

                var importFilePath = importAttribute.Value;
                if (importFilePath.IsEmptyOrNull())
                    continue;

                // The Project attribute is stored raw, with any property expressions left
                // unexpanded; a missing or empty attribute is skipped above.
                _importExpressions.Add(importFilePath);
            }
        }

        private void parseUsingExpressions()
        {
            _possibleUsedTaskFiles = new List<string>();

            var elements = from element in _doc.Root.Elements()
                where element.Name.LocalName == "UsingTask"
                select element;

            foreach ( var element in elements )
            {
                var assemblyAttribute = element.Attribute("AssemblyFile");
                if ( assemblyAttribute == null )
                    continue;

                var assemblyName = assemblyAttribute.Value;
                if ( assemblyName.IsEmptyOrNull() )
                    continue;

                addUsingExpressionsFromAssemblyName(assemblyName);
            }
        }

        private void addUsingExpressionsFromAssemblyName(string assemblyName)
        {
            // Text after the first comma is removed, e.g. "Tasks, Version=1.0" becomes "Tasks".
            var commaIndex = assemblyName.IndexOf(',');
            if ( commaIndex >= 0 )
                assemblyName = assemblyName.Substring(0, commaIndex);

            var lowerAssemblyName = assemblyName.ToLower();
            // The extension check is case-insensitive; a name with neither extension yields both
            // candidates, e.g. "Tasks" gives "Tasks.dll" and "Tasks.exe".
            if ( lowerAssemblyName.EndsWith(".dll") || lowerAssemblyName.EndsWith(".exe") )
            {
                _possibleUsedTaskFiles.Add(assemblyName);
            }
            else
            {
                _possibleUsedTaskFiles.Add(assemblyName + ".dll");
                _possibleUsedTaskFiles.Add(assemblyName + ".exe");
            }
        }

        #endregion
    }
}

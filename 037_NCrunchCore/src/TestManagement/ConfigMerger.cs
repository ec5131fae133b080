/*
 * Produces an output config file by overlaying one or more XML fragments onto a source config
 * file. CreateMergedConfigFile loads the source, or starts from an empty document, parses each
 * non-null fragment and hands it to mergeElements, then saves the result. mergeElements walks a
 * fragment recursively against the target document. Assembly redirections (dependentAssembly) and
 * a fixed set of named elements replace their counterparts. Other elements are merged into an
 * element with the same name and attributes, or appended when there is none. When there is nothing
 * to include, the source is copied unchanged.
 */
namespace nCrunch.Core.TestManagement
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    using nCrunch.Common;
    using nCrunch.Common.IO;
    using nCrunch.Common.Containers;

    public class ConfigMerger
    {
        /// <summary>
        /// Elements with these local names, compared case-insensitively, replace a same-named
        /// element already in the target instead of being merged into it.
        /// </summary>
        private HashSet<string> _elementsThatShouldBeReplaced = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
            { "customErrors", "legacyUnhandledExceptionPolicy", "loadFromRemoteSources" };

        public void CreateMergedConfigFile(FilePath sourceConfigFilePath, string[] includedConfigXml, FilePath outputConfigFilePath)
        {
            // With a null array or only null entries nothing is parsed: the source is copied to
            // the output path if it exists, and no output is written when it does not.
            if (includedConfigXml == null || includedConfigXml.All(c => c == null))
            {
                if (sourceConfigFilePath.Exists())
                    sourceConfigFilePath.CopyTo(outputConfigFilePath, false);
                
                return;
            }

            // A missing source file starts from an empty document, so the fragments alone make up
            // the output.
            var sourceConfigFileDocument = sourceConfigFilePath.Exists() ? XDocument.Load(sourceConfigFilePath.AbsolutePath) : new XDocument();

            foreach (var configContentString in includedConfigXml)
            {
                if (configContentString == null)
                    continue;

                var includedDocument = XDocument.Parse(configContentString);
                // Fragments are applied in array order to the same document, so a replacement
                // element in a later fragment wins over one from an earlier fragment.
                mergeElements(includedDocument, sourceConfigFileDocument);
            }

            sourceConfigFileDocument.Save(outputConfigFilePath.AbsolutePath);
        }

        private void mergeElements(XContainer sourceElement, XContainer targetElement)
        {
            // Additions are collected and appended only after the loop, so an element added from
            // this fragment is never matched by a later sibling in the same fragment; two
            // identical siblings are both appended.
            var elementsToAdd = new List<XElement>();

            foreach (var element in sourceElement.Elements())
            {
                if (element.Name.LocalName.CompareCaseInsensitive("dependentAssembly"))
                {
                    elementsToAdd.Add(element);

                    // The first target element that redirects the same assembly name is removed,
                    // so the fragment's redirection takes its place instead of sitting beside a
                    // conflicting one.
                    var existingRedirection = targetElement.Elements().FirstOrDefault(n => isRedirectingSameAssembly(n, element));
                    existingRedirection?.Remove();
                }
                else if (_elementsThatShouldBeReplaced.Contains(element.Name.LocalName))
                {
                        // Only the first same-named target element is removed; the fragment's
                        // element is appended at the end.
                        var existingElement = targetElement.Elements().FirstOrDefault(n => n.Name.LocalName.CompareCaseInsensitive(element.Name.LocalName));
                        elementsToAdd.Add(element);
                        existingElement?.Remove();
                }
                else
                {
                    var existingElement = targetElement.Elements().FirstOrDefault(n => nodeIsMatch(n, element));
                    if (existingElement == null)
                    {
                        elementsToAdd.Add(element);
                    }
                    else
                    {
                        // A matching element is merged recursively, so its children are compared
                        // with the fragment's children one level down.
                        mergeElements(element, existingElement);
                    }
                }
            }

            elementsToAdd.Do(targetElement.Add);
        }

        /// <summary>
        /// Both elements need the same local name and a first assemblyIdentity child whose name
        /// attributes have equal values, all compared case-insensitively; a missing identity or
        /// name attribute on either side gives false.
        /// </summary>
        private static bool isRedirectingSameAssembly(XElement sourceElement, XElement targetElement)
        {
            if (!sourceElement.Name.LocalName.CompareCaseInsensitive(targetElement.Name.LocalName))
                return false;

            var sourceIdentityElement = sourceElement.Elements().FirstOrDefault(e => e.Name.LocalName.CompareCaseInsensitive("assemblyIdentity"));
            if (sourceIdentityElement == null)
                return false;

            var targetIdentityElement = targetElement.Elements().FirstOrDefault(e => e.Name.LocalName.CompareCaseInsensitive("assemblyIdentity"));
            if (targetIdentityElement == null)
                return false;

            var sourceNameAttribute = sourceIdentityElement.Attributes().FirstOrDefault(a => a.Name.LocalName.CompareCaseInsensitive("name"));
            if (sourceNameAttribute == null)
                return false;

            var targetNameAttribute = targetIdentityElement.Attributes().FirstOrDefault(a => a.Name.LocalName.CompareCaseInsensitive("name"));
            if (targetNameAttribute == null)
                return false;

            return targetNameAttribute.Value.CompareCaseInsensitive(sourceNameAttribute.Value);
        }

        /// <summary>
        /// Matches on the full name, namespace included, and on attributes compared in order and
        /// case-sensitively, so &lt;add key="a" value="b"/&gt; matches only an add element with key
        /// then value holding those exact values, not one listing value first.
        /// </summary>
        private bool nodeIsMatch(XElement node1, XElement node2)
        {
            if (node1.Name != node2.Name)
                return false;

            var node1Attributes = node1.Attributes().ToList();
            var node2Attributes = node2.Attributes().ToList();
            if (node1Attributes.Count != node2Attributes.Count)
                return false;

            for (var n = 0; n < node1Attributes.Count; n++)
            {
                if (node1Attributes[n].Name != node2Attributes[n].Name || node1Attributes[n].Value != node2Attributes[n].Value)
                    return false;
            }

            return true;
        }
    }
}

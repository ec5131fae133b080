/*
 * Rewrites .NET configuration XML so the runtime section carries a legacyUnhandledExceptionPolicy
 * element with enabled set to 1. It creates the runtime element and the policy element when either
 * is missing. Content that isn't well-formed XML makes XmlDocument.Load throw.
 */
using System.IO;
using System.Xml;

namespace nCrunch.Core.WorkspaceManagement
{
    public class ConfigManipulator : IConfigManipulator
    {
        public string ManipulateConfigContent(string configContent)
        {
            var doc = new XmlDocument();
            doc.Load(new StringReader(configContent));

            // GetElementsByTagName searches all descendants, so the first runtime element at any
            // depth is used; a new one is appended under the root only if none exists.
            var runtimeElement = getRuntimeElement(doc);

            setLegacyElement(doc, runtimeElement);

            // InnerXml re-serializes the whole document, so formatting may differ from the input.
            return doc.InnerXml;
        }

        private const string _legacyUnhandledExceptionPolicyTagName = "legacyUnhandledExceptionPolicy";
        private const string _runtimeTagName = "runtime";

        private static void setLegacyElement(XmlDocument doc, XmlElement runtimeElement)
        {
            var legacyElements = runtimeElement.GetElementsByTagName(_legacyUnhandledExceptionPolicyTagName);

            if (legacyElements.Count == 0)
            {
                var element = doc.CreateElement(_legacyUnhandledExceptionPolicyTagName);
                element.SetAttribute("enabled", "1");
                runtimeElement.AppendChild(element);
            }
            else
                ((XmlElement) legacyElements[0]).SetAttribute("enabled", "1");
        }

        private static XmlElement getRuntimeElement(XmlDocument doc)
        {
            var runtimeElements = doc.DocumentElement.GetElementsByTagName(_runtimeTagName);

            XmlElement runtimeElement;

            if (runtimeElements.Count == 0)
            {
                runtimeElement = doc.CreateElement(_runtimeTagName);
                doc.DocumentElement.AppendChild(runtimeElement);
            }
            else
                runtimeElement = (XmlElement) runtimeElements[0];

            return runtimeElement;
        }
    }
}

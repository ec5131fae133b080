using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// For an SDK-style project, whose SDK targets are imported after the project's own XML: the
    /// empty targets go into a targets file in the project directory, imported through the
    /// injection point's property (one MSBuild imports after the SDK targets). The file imports
    /// the property's original value first, so what it pointed to is still imported.
    /// </summary>
    public class DotNetCoreBuildTargetRemover : IBuildTargetRemover
    {
        private readonly Dictionary<string, string> _globalProperties;
        private readonly DirectoryPath _projectDirectory;
        private readonly BuildImportInjectionPoint _injectionPoint;

        public DotNetCoreBuildTargetRemover(BuildXml buildXml, Dictionary<string, string> globalProperties, DirectoryPath projectDirectory, BuildImportInjectionPoint injectionPoint)
        {
            _globalProperties = globalProperties;
            _projectDirectory = projectDirectory;
            _injectionPoint = injectionPoint;
        }

        public void RemoveTargets(IList<string> targetNames)
        {
            if (targetNames.Count == 0)
                return;

            XNamespace ns = "http://schemas.microsoft.com/developer/msbuild/2003";
            var project = new XElement(ns + "Project", targetNames.Select(t => new XElement(ns + "Target", new XAttribute("Name", t))));
            if (!string.IsNullOrEmpty(_injectionPoint.OriginalPropertyValue))
                project.AddFirst(new XElement(ns + "Import", new XAttribute("Project", _injectionPoint.OriginalPropertyValue), new XAttribute("Condition", "Exists('" + _injectionPoint.OriginalPropertyValue + "')")));

            var targetsFile = _projectDirectory.GetFile("NCrunch.DisabledTargets.targets");
            targetsFile.WriteContent(project.ToString());
            _globalProperties[_injectionPoint.PropertyName] = targetsFile.AbsolutePath;
        }
    }
}

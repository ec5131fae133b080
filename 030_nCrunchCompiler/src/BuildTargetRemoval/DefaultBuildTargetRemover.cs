using System.Collections.Generic;

namespace nCrunch.Compiler
{
    /// <summary>
    /// For a project that imports its build targets itself: the empty targets go at the end of its
    /// XML, after those imports.
    /// </summary>
    public class DefaultBuildTargetRemover : IBuildTargetRemover
    {
        private readonly BuildXml _buildXml;

        public DefaultBuildTargetRemover(BuildXml buildXml)
        {
            _buildXml = buildXml;
        }

        public void RemoveTargets(IList<string> targetNames)
        {
            foreach (var targetName in targetNames)
                _buildXml.AddTargetScript(targetName, string.Empty, string.Empty);
        }
    }
}

/*
 * Node record for the configuration tree, holding a config object with its display name, image,
 * directory and project path. Its Id combines the image, the caller's id and the parent's Id, so
 * the same id under different parents or images stays distinct. ParentId exposes the parent link
 * that tree binding uses.
 */
using System.Collections.Generic;
using nCrunch.VSAddIn.UI;

namespace NCrunch.VSAddIn.UI.ConfigTree
{
    public class ConfigTreeNode : ITreeNode
    {
        private readonly IList<ConfigTreeNode> _childNodes = new List<ConfigTreeNode>();

        public ConfigTreeNode(string description, string id, object configObject, ConfigNodeImage image, string applicableDirectory, string projectFilePath, ConfigTreeNode parentNode = null)
        {
            ConfigObject = configObject;
            Name = description;
            ImageIndex = (int)image;
            ParentNode = parentNode;
            ApplicableDirectory = applicableDirectory;
            ProjectFilePath = projectFilePath;

            // For example, an image that casts to 1, id "A" and a parent whose Id is "0S" give
            // "1A0S".
            if (parentNode == null)
                Id = (int)image + id;
            else
                Id = (int)image + id + parentNode.Id;
        }

        public string Id { get; private set; }
        public string ProjectFilePath { get; private set; }

        public bool AutoExpand
        {
            get { return true; }
        }


        public object GetContextualObject()
        {
            return null;
        }

        public string ParentId
        {
            // Root nodes give null, which matches the null RootValue that ComponentConfigWindow
            // sets on its tree.
            get { return ParentNode != null ? ParentNode.Id : null; }
        }

        public IList<ConfigTreeNode> ChildNodes
        {
            get { return _childNodes; }
        }

        public object ConfigObject { get; private set; }
        public ConfigTreeNode ParentNode { get; private set; }
        public int ImageIndex { get; private set; }
        public string Name { get; private set; }
        public string ApplicableDirectory { get; private set; }
    }
}

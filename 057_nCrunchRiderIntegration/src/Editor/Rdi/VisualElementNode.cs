namespace nCrunch.RiderIntegration.Editor.Rdi
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Mirrors the WPF visual tree under an element, reusing existing nodes so per-node state
    /// survives each refresh.
    /// </summary>
    public class VisualElementNode : LogicalElementNode
    {
        public VisualElementNode(UIElement element) : base(element)
        {
        }

        protected VisualElementNode(UIElement element, Canvas rootCanvas) : base(element, rootCanvas)
        {
        }

        protected override void updateChildren(LogicalElementNode currentNode, int level)
        {
            currentNode.Level = level;

            // Only UIElement children are tracked; other visuals are skipped both here and in the
            // loop below.
            var existingChildren = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(currentNode.Element)).Select(i => VisualTreeHelper.GetChild(currentNode.Element, i)).OfType<UIElement>().ToList();
            var childCount = VisualTreeHelper.GetChildrenCount(currentNode.Element);

            // Remove all children which no longer exist in the visual tree
            currentNode.Children.RemoveAll(childNode => !existingChildren.Contains(childNode.Element));
            // AllChildren is rebuilt from scratch on each pass; it starts with the node itself,
            // and every descendant, new or reused, is pushed up to every ancestor.
            currentNode.AllChildren.Clear();
            currentNode.AllChildren.Add(currentNode);
            // Clears the cached bounds so they are computed again after the tree changes.
            currentNode.DeterminedBounds = null;

            for (var index = 0; index < childCount; index++)
            {
                var child = VisualTreeHelper.GetChild(currentNode.Element, index);

                if (child is UIElement childElement)
                {
                    var childNode = currentNode.Children.FirstOrDefault(c => c.Element == childElement);

                    if (childNode == null)
                    {
                        // If the node doesn't exist, create it and add it to the child list
                        var visualElementNode = new VisualElementNode(childElement, RootCanvas) { Parent = currentNode };

                        currentNode.Children.Add(visualElementNode);
                        currentNode.addChildToAllParents(visualElementNode);

                        // New nodes are added to Children before recursion, so the whole subtree
                        // sees a correct Parent chain and Level.
                        updateChildren(visualElementNode, level + 1);
                    }
                    else
                    {
                        currentNode.addChildToAllParents(childNode);
                        updateChildren(childNode, level + 1);
                    }
                }
            }
        }
    }
}

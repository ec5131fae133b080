/*
 * Keeps a node tree in step with the WPF visual tree by reading children through VisualTreeHelper.
 * Only UIElement children get nodes, so other visuals and everything beneath them are left out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace nCrunch.RiderIntegration.Editor.Rdi;

public class VisualElementNode : LogicalElementNode
{
    public VisualElementNode(UIElement element) : base(element)
    {
    }

    protected VisualElementNode(UIElement element, Canvas rootCanvas) : base(element, rootCanvas)
    {
    }

    /// <summary>
    /// Each pass drops nodes whose element is no longer a visual child, resets AllChildren to the
    /// node itself and clears DeterminedBounds. It then reuses or creates a node for every
    /// UIElement child, registers it with addChildToAllParents and recurses one level deeper, so a
    /// root at 0 gives children level 1 and grandchildren level 2.
    /// </summary>
    protected override void updateChildren(LogicalElementNode currentNode, int level)
    {
        currentNode.Level = level;
        var count = VisualTreeHelper.GetChildrenCount(currentNode.Element);
        var existingChildren = new List<UIElement>(Enumerable.Range(0, count)
            .Select(i => VisualTreeHelper.GetChild(currentNode.Element, i)).OfType<UIElement>());

        currentNode.Children.RemoveAll(childNode => !existingChildren.Contains(childNode.Element));

        currentNode.AllChildren.Clear();
        currentNode.AllChildren.Add(currentNode);
        currentNode.DeterminedBounds = null;
        for (var i = 0; i < count; i++)
        {
            var childDepObj = VisualTreeHelper.GetChild(currentNode.Element, i);
            var childElement = childDepObj as UIElement;
            if (childElement != null)
            {
                var found = currentNode.Children.FirstOrDefault(c => c.Element == childElement);
                if (found == null)
                {
                    var newNode = new VisualElementNode(childElement, RootCanvas) { Parent = currentNode };
                    currentNode.Children.Add(newNode);
                    currentNode.addChildToAllParents(newNode);
                    updateChildren(newNode, level + 1);
                }
                else
                {
                    currentNode.addChildToAllParents(found);
                    updateChildren(found, level + 1);
                }
            }
        }
    }
}

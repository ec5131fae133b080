/*
 * Builds a tree of the visible UI elements under a root Canvas by walking the WPF logical tree,
 * then hit-tests points against it in root-canvas coordinates. Refresh rebuilds the tree, and each
 * node keeps its direct Children plus an AllChildren list holding itself and every descendant in
 * pre-order. GetAllNodesInBounds ranks hits by depth, z-index and that pre-order position, and
 * Bounds are computed lazily and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace nCrunch.RiderIntegration.Editor.Rdi
{
    public class LogicalElementNode
    {
        /// <summary>
        /// The cast makes the root element its own coordinate reference and throws
        /// InvalidCastException when the element is not a Canvas.
        /// </summary>
        public LogicalElementNode(UIElement element)
        {
            RootCanvas = (Canvas)element;
            Element = element;
        }

        protected LogicalElementNode(UIElement element, Canvas rootCanvas)
        {
            RootCanvas = rootCanvas;
            Element = element;
        }

        public UIElement Element { get; }

        public LogicalElementNode Parent { get; set; }

        public IEnumerable<LogicalElementNode> AllNodes => AllChildren;

        public List<LogicalElementNode> Children { get; set; } = new List<LogicalElementNode>();

        /// <summary>
        /// Holds this node first, then every descendant in pre-order, filled by updateChildren and
        /// addChildToAllParents.
        /// </summary>
        public List<LogicalElementNode> AllChildren { get; set; } = new List<LogicalElementNode>();

        public void Refresh()
        {
            updateChildren(this, 0);
        }

        protected readonly Canvas RootCanvas;

        protected internal Rect? DeterminedBounds;

        protected virtual void updateChildren(LogicalElementNode currentNode, int level)
        {
            currentNode.Level = level;
            currentNode.Children.Clear();
            currentNode.AllChildren.Clear();
            // Each node's own list starts with itself.
            currentNode.AllChildren.Add(currentNode);

            // Clears only this instance's cached bounds; child nodes are created new below and
            // start with no cache.
            DeterminedBounds = null;
            // Hidden or Collapsed children and non-UIElement logical children are skipped together
            // with their whole subtrees.
            foreach (var childNode in LogicalTreeHelper.GetChildren(currentNode.Element).OfType<UIElement>().Where(e => e.Visibility == Visibility.Visible))
            {
                LogicalElementNode childControlNode = new LogicalElementNode(childNode, RootCanvas) {Parent = currentNode};
                currentNode.Children.Add(childControlNode);
                // The child is appended to the lists of currentNode and every ancestor before its
                // own subtree is built, which yields the pre-order that GetAllNodesInBounds uses
                // as its last tie-breaker.
                currentNode.addChildToAllParents(childControlNode);
                updateChildren(childControlNode, level + 1);
            }
        }

        /// <summary>
        /// Walks up the Parent chain appending at each level, so a new child at level 3 lands in
        /// the lists of its ancestors at levels 2, 1 and 0.
        /// </summary>
        protected internal void addChildToAllParents(LogicalElementNode newChildNode)
        {
            AllChildren.Add(newChildNode);
            Parent?.addChildToAllParents(newChildNode);
        }
        public int Level { get; set; }

        public IEnumerable<LogicalElementNode> NodeChainToRoot
        {
            get
            {
                yield return this;
                LogicalElementNode currentParent = Parent;
                while (currentParent != null)
                {
                    yield return currentParent;
                    currentParent = currentParent.Parent;
                }
            }
        }

        public IEnumerable<LogicalElementNode> NodeChainFromRoot => NodeChainToRoot.Reverse();

        private bool isPointWithinBounds(Point point)
        {
            return Bounds.Contains(point);
        }

        public Rect Bounds
        {
            get
            {
                if (!DeterminedBounds.HasValue)
                {
                    DeterminedBounds = determineBounds();
                }
                return DeterminedBounds.Value;
            }
        }

        /// <summary>
        /// Translates the element's top-left corner into root-canvas coordinates and pairs it with
        /// the rendered size, so an element at (10, 20) in the canvas sized 50×30 gives Rect(10,
        /// 20, 50, 30).
        /// </summary>
        private Rect determineBounds()
        {
            Rect bounds = new Rect(Element.TranslatePoint(new Point(0, 0), RootCanvas), new Size(Element.RenderSize.Width, Element.RenderSize.Height));

            return bounds;
        }

        /// <summary>
        /// Counts ancestors via Parent links; after a Refresh from the root it equals Level.
        /// </summary>
        public int ParentCount()
        {
            int count = 0;
            LogicalElementNode currentParent = Parent;
            while (currentParent != null)
            {
                count++;
                currentParent = currentParent.Parent;
            }
            return count;
        }

        public override string ToString()
        {
            return $"{new string(' ', Level)} ({Level}) - {Element.GetType().Name} ({Element.GetHashCode()}) Bounds: ({Bounds}) (x: {Canvas.GetLeft(Element).ToString()}, y: {Canvas.GetTop(Element).ToString()}, width: {Element.RenderSize.Width}, height: {Element.RenderSize.Height})\r\n{string.Join("", Children.Select(c => c.ToString()))}";
        }

        /// <summary>
        /// Returns the top-ranked hit, or null when no node contains the point.
        /// </summary>
        public LogicalElementNode GetNodeAtPoint(Point point)
        {
            return GetAllNodesInBounds(point).FirstOrDefault();
        }

        /// <summary>
        /// Orders hits deepest first, then by higher ZIndex, then by later pre-order position, so
        /// two level-1 siblings with equal ZIndex under the point return the one added second
        /// first.
        /// </summary>
        public IEnumerable<LogicalElementNode> GetAllNodesInBounds(Point point)
        {
            List<LogicalElementNode> allNodes = AllNodes.ToList();

            var list = allNodes.Where(n => n.isPointWithinBounds(point))
                               .Select(n => new { Node = n, n.Level, ZIndex = Panel.GetZIndex(n.Element), Index = allNodes.IndexOf(n) })
                               .OrderByDescending(n => n.Level)
                               .ThenByDescending(n => n.ZIndex)
                               .ThenByDescending(n => n.Index) // Default handling with stacked elements: the element that is higher, takes precedence
                               .Select(n => n.Node)
                               .ToList();
            return list;
        }

        /// <summary>
        /// Nodes are equal when they wrap the same element reference, consistent with GetHashCode
        /// below.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is LogicalElementNode l)
            {
                return l.Element == Element;
            }
            return base.Equals(obj);
        }

        protected bool Equals(LogicalElementNode other)
        {
            return Equals(Element, other.Element);
        }

        public override int GetHashCode()
        {
            return Element?.GetHashCode() ?? 0;
        }
    }
}

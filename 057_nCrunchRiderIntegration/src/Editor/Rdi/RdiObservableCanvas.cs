/*
 * A Canvas whose child collection reports Add, Remove and Clear, and which also treats size
 * changes and layout passes as child changes; each such signal recomputes whether any child is
 * Visible and raises VisibilityChanged only when that answer flips.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace nCrunch.RiderIntegration.Editor.Rdi
{
    public class RdiObservableCanvas : Canvas
    {
        private class ObservableUIElementCollection : UIElementCollection
        {
            public ObservableUIElementCollection(UIElement visualParent, System.Windows.FrameworkElement logicalParent) : base(visualParent, logicalParent)
            {
            }

            public event EventHandler ChildrenChanged;

            public override int Add(UIElement element)
            {
                var result = base.Add(element);
                ChildrenChanged?.Invoke(this, EventArgs.Empty);
                return result;
            }

            public override void Remove(UIElement element)
            {
                base.Remove(element);
                ChildrenChanged?.Invoke(this, EventArgs.Empty);
            }

            public override void Clear()
            {
                base.Clear();
                ChildrenChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ChildrenChanged;
        public event EventHandler VisibilityChanged;
        public bool HasVisibleChildren { get; private set; }

        /// <summary>
        /// Panel calls this to create the collection behind Children; the handlers wired here
        /// funnel collection, size and layout events into ChildrenChanged.
        /// </summary>
        protected override UIElementCollection CreateUIElementCollection(System.Windows.FrameworkElement logicalParent)
        {
            var collection = new ObservableUIElementCollection(this, logicalParent);

            collection.ChildrenChanged += (s, e) => ChildrenChanged?.Invoke(s, e);

            SizeChanged += (s, e) => ChildrenChanged?.Invoke(s, e);
            // LayoutUpdated fires on layout passes of the whole tree, so ChildrenChanged can be
            // raised often, not only when children change.
            LayoutUpdated += (s, e) => ChildrenChanged?.Invoke(s, e);

            ChildrenChanged += (s, e) => {
                bool newHasVisibleChildren = collection.OfType<UIElement>().Any(c => c.Visibility == Visibility.Visible);
                // The comparison keeps VisibilityChanged from repeating on every layout pass;
                // HasVisibleChildren starts false, so the first visible child raises it.
                if (HasVisibleChildren != newHasVisibleChildren)
                {
                    HasVisibleChildren = newHasVisibleChildren;
                    VisibilityChanged?.Invoke(this, EventArgs.Empty);
                }
            };
            return collection;
        }
    }
}

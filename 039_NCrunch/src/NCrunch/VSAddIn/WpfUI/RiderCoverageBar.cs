/*
 * Coverage bar whose markers are RiderWpfCoverageMarker instances that carry the notifier and UI
 * scaling. Marker width follows the system scale, and the bar's height is MarkerHeight times the
 * line count. SetBounds sizes, places and arranges every marker by hand. ChildrenChanged fires
 * when children are added, removed or cleared, and also when the bar changes size, through a
 * custom child collection created for this panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client;
using nCrunch.Client.UI;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI
{
    public class RiderCoverageBar : WpfCoverageBar
    {
        /// <summary>
        /// Stored so SetBounds can recompute the height with the current MarkerHeight.
        /// </summary>
        private int _lineCount;
        private readonly IRiderCoverageNotifier _notifier;

        public IUIScaling UIScaling { get; }

        public RiderCoverageBar(IRiderCoverageNotifier notifier, IUIScaling uiScaling)
        {
            UIScaling = uiScaling;
            _notifier = notifier;
        }

        /// <summary>
        /// Thirteen units scaled by the system scale; at scale 1.5 this gives 19.5.
        /// </summary>
        protected override double getMarkerWidth() => 13 * UIScaling.GetSystemScale();

        protected override Color getBackgroundColor() =>
            ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor.ToWpfColor();

        protected override WpfCoverageMarker createCoverageMarker(int lineIndex) => new RiderWpfCoverageMarker(lineIndex, WpfCoverageMarkerSettings, MarkerDrawingFactory, this, _notifier) { UiScaling = UIScaling};

        /// <summary>
        /// For example, 100 lines with a MarkerHeight of 3 give a height of 300.
        /// </summary>
        public void AlignWithLineCount(int lineCount)
        {
            _lineCount = lineCount;
            Height = MarkerHeight * lineCount;
        }

        public void SetBounds()
        {
            // With no markers the bar keeps its current size and nothing is laid out.
            if (MarkersByLineIndex.Count == 0)
                return;

            Width = getMarkerWidth();
            AlignWithLineCount(_lineCount);

            // Each marker gets the full bar width and the current MarkerHeight, and is placed at
            // its own MarkerTop both as the Canvas.Top attached value and in its arrange
            // rectangle.
            foreach(var marker in MarkersByLineIndex.Values)
            {
                marker.Width = Width;
                marker.Height = MarkerHeight;

                Canvas.SetTop(marker, marker.MarkerTop);
                marker.Arrange(new Rect(0,
                    marker.MarkerTop,
                    Width,
                    marker.Height));

                marker.Measure(new Size(Width, marker.Height));
            }

            // The bar arranges and measures itself from the origin at its new size, then requests
            // a repaint.
            Arrange(new Rect(new Size(Width, Height)));
            Measure(new Size(Width, Height));
            this.InvalidateVisual();
        }

        public event EventHandler ChildrenChanged;

        /// <summary>
        /// WPF panels call this to build their Children collection. Returning the observable
        /// subclass here is what lets child changes reach ChildrenChanged.
        /// </summary>
        protected override UIElementCollection CreateUIElementCollection(FrameworkElement logicalParent)
        {
            var collection = new ObservableUIElementCollection(this, logicalParent);
            collection.ChildrenChanged += (s, e) =>
            {
                ChildrenChanged?.Invoke(s, e);
            };

            // The size hook is attached here as well, so listeners also hear about resizes. In
            // that case the SizeChangedEventArgs are forwarded as they are.
            SizeChanged += (s, e) =>
            {
                ChildrenChanged?.Invoke(s, e);
            };

            return collection;
        }

        /// <summary>
        /// Only Add, Remove and Clear are overridden, so other collection changes such as Insert or
        /// RemoveAt raise nothing. Each raise happens after the base change, so handlers see the
        /// updated children.
        /// </summary>
        private class ObservableUIElementCollection : UIElementCollection
        {
            public ObservableUIElementCollection(UIElement visualParent, FrameworkElement logicalParent) 
                : base(visualParent, logicalParent) {}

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
    }
}

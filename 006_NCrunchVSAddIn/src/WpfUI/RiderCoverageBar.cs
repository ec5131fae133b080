/*
 * Coverage bar for Rider. It sizes markers with the system UI scale and takes its background
 * colour from the shared colour coordinator. It creates Rider-specific markers that report through
 * a notifier. Its height follows the document's line count. A child collection that raises
 * ChildrenChanged, together with SizeChanged, tells listeners when the markers or the bar's size
 * change. SetBounds then re-lays out every marker.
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
        public IUIScaling UIScaling { get; }

        /// <summary>
        /// Stored by AlignWithLineCount so SetBounds can reapply the height. It stays 0 until that
        /// method is called, which gives a height of 0.
        /// </summary>
        private int _lineCount;

        private readonly IRiderCoverageNotifier _notifier;

        public RiderCoverageBar(IRiderCoverageNotifier notifier, IUIScaling uiScaling)
        {
            UIScaling = uiScaling;
            _notifier = notifier;
        }

        protected override double getMarkerWidth()
        {
            // Width scales with the system scale: at 1.5, 13 becomes 19.5.
            return 13 * UIScaling.GetSystemScale();
        }

        protected override Color getBackgroundColor()
        {
            return ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor.ToWpfColor();
        }

        protected override WpfCoverageMarker createCoverageMarker(int lineIndex)
        {
            // Each marker gets this bar, the shared notifier and the same scaling, so markers and
            // bar size themselves consistently.
            return new RiderWpfCoverageMarker(lineIndex, WpfCoverageMarkerSettings, MarkerDrawingFactory, this, _notifier) { UiScaling = UIScaling };
        }

        public void AlignWithLineCount(int lineCount)
        {
            _lineCount = lineCount;
            // Example: a MarkerHeight of 14 with 100 lines gives a height of 1400.
            Height = MarkerHeight * lineCount;
        }

        public event EventHandler ChildrenChanged;

        /// <summary>
        /// Swaps in a collection that reports child changes. Size changes are forwarded through the
        /// same event, so one subscription covers both.
        /// </summary>
        protected override UIElementCollection CreateUIElementCollection(FrameworkElement logicalParent)
        {
            var result = new ObservableUIElementCollection(this, logicalParent);

            result.ChildrenChanged += (s, e) => ChildrenChanged?.Invoke(s, e);

            SizeChanged += (s, e) => ChildrenChanged?.Invoke(s, e);
            return result;
        }

        /// <summary>
        /// Does nothing when there are no markers. Otherwise it resets the width, reapplies the
        /// height from the stored line count, positions each marker at its MarkerTop, then
        /// arranges, measures and invalidates the bar so it is redrawn.
        /// </summary>
        public void SetBounds()
        {
            if (MarkersByLineIndex.Count == 0)
                return;

            Width = getMarkerWidth();
            AlignWithLineCount(_lineCount);
            foreach(var marker in MarkersByLineIndex.Values)
            {
                marker.Width = Width;
                marker.Height = MarkerHeight;
                Canvas.SetTop(marker, marker.MarkerTop);
                marker.Arrange(new Rect(0, marker.MarkerTop, Width, marker.Height));
                marker.Measure(new Size(Width, marker.Height));
            }
            this.Arrange(new Rect(new Size(Width, Height)));
            this.Measure(new Size(Width, Height));
            this.InvalidateVisual();
        }

        /// <summary>
        /// Only Add, Remove and Clear raise ChildrenChanged; other changes to the base collection
        /// pass through without it.
        /// </summary>
        private class ObservableUIElementCollection : UIElementCollection
        {
            public event EventHandler ChildrenChanged;

            public ObservableUIElementCollection(UIElement visualParent, FrameworkElement logicalParent) : base(visualParent, logicalParent)
            {
            }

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

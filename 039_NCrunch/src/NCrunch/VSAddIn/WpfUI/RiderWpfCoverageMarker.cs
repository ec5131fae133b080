/*
 * Draws a coverage marker that reports each redraw of its line to the notifier passed in, after
 * the base class has rebuilt the image. It always reports itself as visible. Bracket hit-testing
 * uses the assigned marker height rather than the rendered height, and mouse-over comes from the
 * `_entered` flag that the base mouse handlers set. Its boundary scale is 1.0 instead of the base
 * 0.8.
 */
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.IO;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;

namespace nCrunch.VSAddIn.WpfUI
{
    public class RiderWpfCoverageMarker
        : WpfCoverageMarker
    {
        private readonly IRiderCoverageNotifier _notifier;

        public RiderWpfCoverageMarker(
            int lineIndex,
            IWpfCoverageMarkerSettings wpfCoverageMarkerSettings,
            IMarkerDrawingFactory markerDrawingFactory,
            IWpfCoverageMarkerFinder wpfMarkerFinder,
            IRiderCoverageNotifier notifier)
            : base(lineIndex, wpfCoverageMarkerSettings, markerDrawingFactory, wpfMarkerFinder)
        {
            _notifier = notifier;
            _boundaryHeightScale = 1.0;
        }

        public override void Redraw(bool scopeStartHighlighted, bool scopeEndHighlighted)
        {
            base.Redraw(scopeStartHighlighted, scopeEndHighlighted);
            // The notifier is called after `base.Redraw`, so the image is already rebuilt when it
            // is told.
            _notifier.Notify(_lineIndex);
        }

        protected override double getHeight()
        {
            return MarkerHeight;
        }

        public override bool GetVisibility()
        {
            return true;
        }

        protected override bool isTheMouseCurrentlyOverTheMarker()
        {
            return _entered;
        }
        
        public override IUIScaling UiScaling { get; set; }
    }
}

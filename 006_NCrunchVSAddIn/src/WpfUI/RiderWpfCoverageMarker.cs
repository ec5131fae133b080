/*
 * A coverage marker variant that reports each redraw of its line to a notifier. It always reports
 * itself as visible, and it measures the scope brackets against the stored marker height instead
 * of the rendered height. It treats the mouse as over the marker only while its own entered flag
 * is set by mouse moves and leaves.
 */
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;

namespace nCrunch.VSAddIn.WpfUI
{
	public class RiderWpfCoverageMarker : WpfCoverageMarker
	{
		private readonly IRiderCoverageNotifier _notifier;

		public RiderWpfCoverageMarker( int lineIndex, IWpfCoverageMarkerSettings wpfCoverageMarkerSettings, IMarkerDrawingFactory markerDrawingFactory, IWpfCoverageMarkerFinder wpfMarkerFinder, IRiderCoverageNotifier notifier ) : base( lineIndex, wpfCoverageMarkerSettings, markerDrawingFactory, wpfMarkerFinder )
		{
			_notifier = notifier;
			// The drawing specification receives this scale as 1 rather than the base marker's
			// 0.8.
			_boundaryHeightScale = 1;
		}

		public override void Redraw( bool scopeStartHighlighted, bool scopeEndHighlighted )
		{
			base.Redraw( scopeStartHighlighted, scopeEndHighlighted );
			// The notifier receives the line index after the drawing has been rebuilt.
			_notifier.Notify( _lineIndex );
		}

		/// <summary>
		/// Bracket hit-testing divides this height into thirds, so it follows the value set by
		/// ApplyMarkerDetails.
		/// </summary>
		protected override double getHeight() => MarkerHeight;
		public override bool GetVisibility() => true;
		protected override bool isTheMouseCurrentlyOverTheMarker() => _entered;
		public override IUIScaling UiScaling { get; set; }
	}
}

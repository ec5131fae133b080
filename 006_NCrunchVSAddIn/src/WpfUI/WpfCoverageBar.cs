/*
 * A canvas that holds one coverage marker per line index and reuses each marker on later updates.
 * A marker is hidden rather than removed when its line should not be shown. Markers that open or
 * close a scope are also indexed by scope id. Through IWpfCoverageMarkerFinder, a hovered bracket
 * can find its matching marker. The background color is read from the visual tree on first use and
 * cached. That cache is cleared whenever a UIColorsChangedEvent arrives.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;
using Point=System.Windows.Point;

namespace nCrunch.VSAddIn.WpfUI
{
	public class WpfCoverageBar : Canvas, IWpfCoverageMarkerFinder
	{
		/// <summary>
		/// Entries are never removed; ClearMarkers and CreateOrUpdateMarker only hide them.
		/// </summary>
		public Dictionary<int, WpfCoverageMarker> MarkersByLineIndex { get; } = new Dictionary<int, WpfCoverageMarker>();
		/// <summary>
		/// This starts at 0 until SetLineHeight is called, and it feeds both marker size and
		/// vertical position.
		/// </summary>
		public double MarkerHeight;
		
		/// <summary>
		/// These maps keep the last marker registered for each scope id, and their entries are
		/// never removed here.
		/// </summary>
		private readonly Dictionary<RdiScopeDurableId, WpfCoverageMarker> _markersByStartScopeId = new Dictionary<RdiScopeDurableId, WpfCoverageMarker>();
		private readonly Dictionary<RdiScopeDurableId, WpfCoverageMarker> _markersByEndScopeId = new Dictionary<RdiScopeDurableId, WpfCoverageMarker>();
		
		protected readonly IWpfCoverageMarkerSettings WpfCoverageMarkerSettings;
		protected readonly IMarkerDrawingFactory MarkerDrawingFactory;
		private Color? _backgroundColor;

		public WpfCoverageMarker FindMatchingScopeStartMarker( RdiScopeDurableId scopeId )
		{
			var marker = _markersByStartScopeId.TryGet( scopeId );
			// A hidden marker is treated as absent, so callers get null for it just as for an
			// unknown scope.
			return marker != null && !marker.GetVisibility() ? null : marker;
		}

		public WpfCoverageMarker FindMatchingScopeEndMarker( RdiScopeDurableId scopeId )
		{
			var marker = _markersByEndScopeId.TryGet( scopeId );
			return marker != null && !marker.GetVisibility() ? null : marker;
		}

		private Color BackgroundColor
		{
			get
			{
				if ( _backgroundColor == null )
					_backgroundColor = getBackgroundColor();

				return _backgroundColor.Value;
			}
		}

		protected virtual Color getBackgroundColor()
		{
			// The parent must be a Panel inside a Grid whose Background is a SolidColorBrush; any
			// other layout makes these casts throw.
			return ( (SolidColorBrush) ( (Grid) ( (Panel) Parent ).Parent ).Background ).Color;
		}

		public WpfCoverageBar()
		{
			// Clearing the cache makes the next BackgroundColor read fetch the new color.
			EventRouter.SubscribeTo<UIColorsChangedEvent>( e => { _backgroundColor = null; } );

			WpfCoverageMarkerSettings = ServiceLocator.Get<IWpfCoverageMarkerSettings>();
			MarkerDrawingFactory = ServiceLocator.Get<IMarkerDrawingFactory>();
		}

		public void SetLineHeight( double lineTextHeight ) => MarkerHeight = lineTextHeight;

		public void CreateOrUpdateMarker( CoverageMarker marker, int lineIndex, bool shouldBeVisible, FilePath documentFilePath, double lineBottom = 0, double viewportTop = 0 )
		{
			var adornment = MarkersByLineIndex.TryGet( lineIndex );
			// For example, lineBottom 120, MarkerHeight 16 and viewportTop 40 place the marker's
			// top at 64 on the canvas.
			var relativeTop = lineBottom - MarkerHeight - viewportTop;

			if ( shouldBeVisible )
			{
				if ( adornment == null )
				{
					adornment = createCoverageMarker( lineIndex );
					adornment.ApplyMarkerDetails( marker, BackgroundColor, relativeTop, getMarkerWidth(), MarkerHeight, documentFilePath );

					MarkersByLineIndex[ lineIndex ] = adornment;
					Children.Add( adornment );
				}
				else
				{
					adornment.ApplyMarkerDetails( marker, BackgroundColor, relativeTop, getMarkerWidth(), MarkerHeight, documentFilePath );
					// Only an existing marker is told about the update, so an open line tooltip
					// can refresh.
					adornment.OnUpdated();
				}

				// The scope maps are updated after each visible apply, so the latest marker for a
				// scope id replaces the previous one.
				if ( adornment.IsScopeStart )
					_markersByStartScopeId[ adornment.StartingScope ] = adornment;

				if ( adornment.IsScopeEnd )
					_markersByEndScopeId[ adornment.EndingScope ] = adornment;
			}
			else
				adornment?.HideMarker();
		}
		
		protected virtual WpfCoverageMarker createCoverageMarker( int lineIndex ) => new WpfCoverageMarker( lineIndex, WpfCoverageMarkerSettings, MarkerDrawingFactory, this );
		protected virtual double getMarkerWidth() => ActualWidth;

		/// <summary>
		/// Markers stay as children of the canvas, and the next visible CreateOrUpdateMarker
		/// redraws and shows them again.
		/// </summary>
		public void ClearMarkers()
		{
			foreach ( var p in MarkersByLineIndex )
				p.Value.HideMarker();
		}

		public WpfCoverageMarker GetMarker( int lineIndex ) => MarkersByLineIndex.TryGet( lineIndex );
	}
}

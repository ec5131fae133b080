/*
 * A canvas that keeps one coverage marker per line index and also serves as the finder markers use
 * to locate matching scope braces. `CreateOrUpdateMarker` reuses or creates the line's marker,
 * applies its details and position, and registers it under its starting and ending scope ids.
 * Hidden markers stay in all the dictionaries; the finder methods return null for them. The
 * background colour read from the parent layout is cached until a colour-change event clears it.
 */
using System.Collections.Generic;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Client.UI;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;
using Color = System.Windows.Media.Color;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfCoverageBar : Canvas, IWpfCoverageMarkerFinder
    {
        public Dictionary<int, WpfCoverageMarker> MarkersByLineIndex { get; } = new Dictionary<int, WpfCoverageMarker>();
        public double MarkerHeight;
        /// <summary>
        /// A later marker with the same scope id replaces the earlier entry. Entries are never
        /// removed, not even when the marker is hidden.
        /// </summary>
        private readonly Dictionary<RdiScopeDurableId, WpfCoverageMarker> _markersByStartScopeId = new Dictionary<RdiScopeDurableId, WpfCoverageMarker>();
        private readonly Dictionary<RdiScopeDurableId, WpfCoverageMarker> _markersByEndScopeId = new Dictionary<RdiScopeDurableId, WpfCoverageMarker>();
        protected readonly IWpfCoverageMarkerSettings WpfCoverageMarkerSettings;
        protected readonly IMarkerDrawingFactory MarkerDrawingFactory;
        private Color? _backgroundColor;

        public WpfCoverageMarker FindMatchingScopeStartMarker(RdiScopeDurableId scopeId)
        {
            var matchingMarker = _markersByStartScopeId.TryGet(scopeId);

            // Returns null both when no marker is registered and when the registered one is not
            // visible.
            return matchingMarker?.GetVisibility() == false ? null : matchingMarker;
        }

        public WpfCoverageMarker FindMatchingScopeEndMarker(RdiScopeDurableId scopeId)
        {
            var matchingMarker = _markersByEndScopeId.TryGet(scopeId);
            return matchingMarker?.GetVisibility() == false ? null : matchingMarker;
        }

        private Color BackgroundColor { get
        {
            if (!_backgroundColor.HasValue)
                _backgroundColor = getBackgroundColor();
            return _backgroundColor.Value;
        } }

        protected virtual Color getBackgroundColor()
        {
            // The casts throw unless the parent is a Panel inside a Grid whose background is a
            // SolidColorBrush.
            return ((SolidColorBrush)((Grid)((Panel)Parent).Parent).Background).Color;
        }

        public WpfCoverageBar()
        {
            // Clearing the cache makes the next `BackgroundColor` read fetch the colour again, so
            // markers drawn after a theme change use the new background.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => { _backgroundColor = null; });
            WpfCoverageMarkerSettings = ServiceLocator.Get<IWpfCoverageMarkerSettings>();
            MarkerDrawingFactory = ServiceLocator.Get<IMarkerDrawingFactory>();
        }

        public void SetLineHeight(double lineTextHeight)
        {
            MarkerHeight = lineTextHeight;
        }

        public void CreateOrUpdateMarker(CoverageMarker marker, int lineIndex, bool shouldBeVisible, FilePath documentFilePath, double lineBottom = 0, double viewportTop = 0)
        {
            var existingMarker = MarkersByLineIndex.TryGet(lineIndex);
            // Places the marker's bottom at the line's bottom relative to the viewport; for
            // example, lineBottom 120, height 16 and viewportTop 40 give a top of 64.
            var offsetTop = lineBottom - MarkerHeight - viewportTop;

            // A hidden line keeps its marker so that it can be reused when the line shows again.
            if (!shouldBeVisible)
            {
                if (existingMarker != null)
                    existingMarker.HideMarker();
                return;
            }

            if (existingMarker == null)
            {
                existingMarker = createCoverageMarker(lineIndex);
                existingMarker.ApplyMarkerDetails(marker, BackgroundColor, offsetTop, getMarkerWidth(), MarkerHeight, documentFilePath);
                MarkersByLineIndex[lineIndex] = existingMarker;
                // Only new markers are added to Children. Existing ones get `OnUpdated` so that an
                // open tooltip reflects the new data.
                Children.Add(existingMarker);
            }
            else
            {
                existingMarker.ApplyMarkerDetails(marker, BackgroundColor, offsetTop, getMarkerWidth(), MarkerHeight, documentFilePath);
                existingMarker.OnUpdated();
            }

            if (existingMarker.IsScopeStart)
                _markersByStartScopeId[existingMarker.StartingScope] = existingMarker;

            if (existingMarker.IsScopeEnd)
                _markersByEndScopeId[existingMarker.EndingScope] = existingMarker;
        }

        protected virtual WpfCoverageMarker createCoverageMarker(int lineIndex)
        {
            return new WpfCoverageMarker(lineIndex, WpfCoverageMarkerSettings, MarkerDrawingFactory, this);
        }

        protected virtual double getMarkerWidth()
        {
            return ActualWidth;
        }

        /// <summary>
        /// Markers are hidden rather than removed, so the line and scope lookups still find them.
        /// </summary>
        public void ClearMarkers()
        {
            foreach (var marker in MarkersByLineIndex)
                marker.Value.HideMarker();
        }

        public WpfCoverageMarker GetMarker(int lineIndex)
        {
            return MarkersByLineIndex.TryGet(lineIndex);
        }
    }
}

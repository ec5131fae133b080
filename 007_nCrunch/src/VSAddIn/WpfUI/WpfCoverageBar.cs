/*
 * A canvas beside the text editor that holds one coverage marker per text line index. Markers are
 * created on first use, then updated or hidden in place, but never removed. Markers that open or
 * close a scope are also indexed by scope id, so matching start and end markers can be found. The
 * line height set by SetLineHeight feeds each marker's size and vertical position, so it must be
 * set before markers are placed. The background colour is read from the surrounding grid on demand
 * and dropped whenever UI colours change.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using nCrunch.Client.UI;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfCoverageBar : Canvas, IWpfCoverageMarkerFinder
    {
        private readonly Dictionary<int, WpfCoverageMarker> _markersByLineIndex = new Dictionary<int, WpfCoverageMarker>();
        /// <summary>
        /// A scope id maps to the latest marker recorded for it. Entries are replaced, not cleared,
        /// when markers are reused.
        /// </summary>
        private readonly Dictionary<RdiScopeDurableId, WpfCoverageMarker> _markersByStartScopeId = new Dictionary<RdiScopeDurableId, WpfCoverageMarker>();
        private readonly Dictionary<RdiScopeDurableId, WpfCoverageMarker> _markersByEndScopeId = new Dictionary<RdiScopeDurableId, WpfCoverageMarker>();

        private Color? _backgroundColor;
        private double _markerHeight;

        private readonly IWpfCoverageMarkerSettings _wpfCoverageMarkerSettings;
        private readonly IMarkerDrawingFactory _markerDrawingFactory;

        /// <summary>
        /// Returns null both when no marker is recorded for the scope and when the recorded marker
        /// is currently hidden.
        /// </summary>
        public WpfCoverageMarker FindMatchingScopeStartMarker(RdiScopeDurableId scopeId)
        {
            WpfCoverageMarker marker = _markersByStartScopeId.TryGet(scopeId);

            if (marker?.IsVisible == false)
                return null;

            return marker;
        }

        public WpfCoverageMarker FindMatchingScopeEndMarker(RdiScopeDurableId scopeId)
        {
            WpfCoverageMarker marker = _markersByEndScopeId.TryGet(scopeId);

            if (marker?.IsVisible == false)
                return null;

            return marker;
        }

        /// <summary>
        /// Read lazily from the grandparent Grid's background, cast as a SolidColorBrush. The bar
        /// must sit in a Panel inside such a Grid before the first marker is created.
        /// </summary>
        private Color BackgroundColor
        {
            get
            {
                if (!_backgroundColor.HasValue)
                    _backgroundColor = ((SolidColorBrush)((Grid)((Panel)Parent).Parent).Background).Color;

                return _backgroundColor.Value;
            }
        }

        public WpfCoverageBar(ColumnDefinition hostColumn)
        {
            HostColumn = hostColumn;

            // Clearing the cached colour makes the next read fetch the grid's new background.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => _backgroundColor = null);

            _wpfCoverageMarkerSettings = ServiceLocator.Get<IWpfCoverageMarkerSettings>();
            _markerDrawingFactory = ServiceLocator.Get<IMarkerDrawingFactory>();
        }

        public ColumnDefinition HostColumn { get; }

        public void SetLineHeight(ITextViewLine line)
        {
            // One unit taller than the text, and used for every marker's height and offset.
            _markerHeight = line.TextHeight + 1;
        }

        public void CreateOrUpdateMarker(CoverageMarker marker, ITextViewLine line, IWpfTextView wpfTextView, int lineIndex, bool shouldBeVisible, FilePath documentFilePath)
        {
            WpfCoverageMarker wpfCoverageMarker = _markersByLineIndex.TryGet(lineIndex);
            // Aligns the marker's bottom with the line's bottom in bar coordinates. For example,
            // Bottom 120, height 15 and ViewportTop 100 give y 5.
            double relativeY = line.Bottom - _markerHeight - wpfTextView.ViewportTop;

            // Hiding keeps the marker and its dictionary entries, so it can be shown again by a
            // later call for the same line.
            if (!shouldBeVisible)
            {
                if (wpfCoverageMarker != null)
                    wpfCoverageMarker.HideMarker();

                return;
            }

            if (wpfCoverageMarker == null)
            {
                wpfCoverageMarker = new WpfCoverageMarker(lineIndex, _wpfCoverageMarkerSettings, _markerDrawingFactory, this);
                // Details are applied before the marker is added to the canvas, so it appears
                // already positioned.
                wpfCoverageMarker.ApplyMarkerDetails(marker, BackgroundColor, relativeY, ActualWidth, _markerHeight, documentFilePath);

                _markersByLineIndex[lineIndex] = wpfCoverageMarker;

                Children.Add(wpfCoverageMarker);
            }
            else
            {
                wpfCoverageMarker.ApplyMarkerDetails(marker, BackgroundColor, relativeY, ActualWidth, _markerHeight, documentFilePath);
                wpfCoverageMarker.OnUpdated();
            }

            // The scope maps are updated after either branch, so a reused marker that now starts
            // or ends a scope can be found by that scope id.
            if (wpfCoverageMarker.IsScopeStart)
                _markersByStartScopeId[wpfCoverageMarker.StartingScope] = wpfCoverageMarker;

            if (wpfCoverageMarker.IsScopeEnd)
                _markersByEndScopeId[wpfCoverageMarker.EndingScope] = wpfCoverageMarker;
        }

        /// <summary>
        /// Hides every marker without removing it from the canvas or the lookups. A later
        /// CreateOrUpdateMarker for the same line reuses it.
        /// </summary>
        public void ClearMarkers()
        {
            foreach (KeyValuePair<int, WpfCoverageMarker> wpfCoverageMarker in _markersByLineIndex)
            {
                wpfCoverageMarker.Value.HideMarker();
            }
        }

        public WpfCoverageMarker GetMarker(int lineIndex)
        {
            // Unlike the scope lookups, this returns the marker even when it is hidden.
            return _markersByLineIndex.TryGet(lineIndex);
        }
    }
}

/*
 * Keeps the coverage markers for one editor window lined up with the lines of its current buffer
 * text. Open seeds a line tracker from the buffer and subscribes to coverage and line-map events
 * for this document path, and Close undoes both and drops the markers. Coverage arrives either as
 * a whole marker set or as per-line deltas. While the tracker holds line maps, marker line indices
 * are moved from compiled lines to buffer lines before they are stored, and then the window is
 * asked to redraw. DocumentChanged moves the current markers through a fresh tracking map and
 * publishes the new content.
 */
using System;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.ChangeTracking;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI
{
    public class EditorDocument
    {
        private readonly IEditorWindow _hostWindow;
        private readonly ITextTrackingPointFactory _trackingPointFactory;
        private CoverageMarkerSet _markers = new CoverageMarkerSet();
        private EditorWindowLineTracker _lineTracker;
        /// <summary>
        /// Handlers read this flag on the router's regular-priority thread while Open and Close
        /// write it on the caller's thread, so it is volatile to make each write visible there.
        /// </summary>
        private volatile bool _isOpen;

        public EditorDocument(IEditorWindow hostWindow, ITextTrackingPointFactory trackingPointFactory)
        {
            _trackingPointFactory = trackingPointFactory;
            _hostWindow = hostWindow;
        }

        public void Open()
        {
            _lineTracker = new EditorWindowLineTracker(_trackingPointFactory);
            // The tracker starts from the buffer as it is at open time, so later tracking maps are
            // measured against this content.
            _lineTracker.SetInitialContent(_hostWindow.GetWindowBufferContent());

            EventRouter.SubscribeTo<CodeCoverageUpdatedEvent>(ApplyCoverageUpdate, EventSubscriptionThread.RegularPriorityThread, _hostWindow.DocumentFilePath);
            EventRouter.SubscribeTo<LineMapRegisteredEvent>(ApplyLineMapUpdate, EventSubscriptionThread.RegularPriorityThread, _hostWindow.DocumentFilePath);
            // The flag is set only after both subscriptions exist, and handlers check it, so
            // events arriving before this point or after Close are ignored.
            _isOpen = true;

            EventRouter.Publish(new DteEditorWindowOpenedEvent(_hostWindow.DocumentFilePath));
        }

        public void Close()
        {
            EventRouter.UnsubscribeFrom<CodeCoverageUpdatedEvent>(ApplyCoverageUpdate, _hostWindow.DocumentFilePath);
            EventRouter.UnsubscribeFrom<LineMapRegisteredEvent>(ApplyLineMapUpdate, _hostWindow.DocumentFilePath);
            _isOpen = false;

            // The set is replaced with a new empty one rather than cleared, and the tracker is
            // dropped, so a later Open starts from scratch.
            _markers = new CoverageMarkerSet();
            _lineTracker = null;

            EventRouter.Publish(new DteEditorWindowClosedEvent(_hostWindow.DocumentFilePath));
            EventRouter.Publish(new DteProjectItemInvalidatedEvent(_hostWindow.DocumentFilePath));
        }

        private void ApplyCoverageUpdate(CodeCoverageUpdatedEvent d)
        {
            if (!_isOpen)
                return;

            // A non-null NewMarkerSet replaces every marker, and otherwise only the lines listed
            // in the delta set change.
            if (d.NewMarkerSet != null)
                QueueNewMarkerSet(d);
            else
                QueueMarkerUpdates(d);

            _hostWindow.UpdateMarkers();
        }

        private void QueueMarkerUpdates(CodeCoverageUpdatedEvent d)
        {
            // Only the delta path compares the event's path with this window's path before
            // touching the markers.
            if (!d.DocumentFilePath.Equals(_hostWindow.DocumentFilePath))
            {
                Logger.LogLine("Skipped code coverage update made for a different document");
                return;
            }

            // When no line maps are retained, the deltas are applied with their original line
            // indices. Otherwise a mapped index outside the marker array becomes -1, so with 10
            // markers a line mapped to 12 is set to -1.
            if (_lineTracker.RetainedMapCount > 0)
            {
                Logger.LogLine("Updating {0}, line maps: {1}", _hostWindow.DocumentFilePath, _lineTracker.RetainedMapCount);
                foreach (var markerDelta in d.DeltaSet.MarkerUpdates)
                {
                    var mappedLine = _lineTracker.MapLine(markerDelta.LineIndex);
                    if (mappedLine >= 0 && mappedLine < _markers.Markers.Length)
                        markerDelta.LineIndex = mappedLine;
                    else
                        markerDelta.LineIndex = -1;
                }
            }
            else
            {
                Logger.LogLine("Code coverage update ({0}) skipped because the code hasn't been compiled yet", d.ToString());
            }

            d.DeltaSet.ApplyUpdates(_markers);
        }

        private void QueueNewMarkerSet(CodeCoverageUpdatedEvent d)
        {
            if (_lineTracker.RetainedMapCount > 0)
            {
                Logger.LogLine("Updating {0}, line maps: {1}", _hostWindow.DocumentFilePath, _lineTracker.RetainedMapCount);
                // The incoming set is changed in place and then stored, so the sender's object now
                // holds buffer-relative lines.
                _markers = MapMarkerSetLines(d.NewMarkerSet);
            }
            else
            {
                Logger.LogLine("Code coverage update ({0}) skipped because the code hasn't been compiled yet", d.ToString());
                _markers = d.NewMarkerSet;
            }
        }

        private void ApplyLineMapUpdate(LineMapRegisteredEvent d)
        {
            if (_isOpen)
            {
                Logger.LogLine("Document change to {0} with line map id {1}", d.DocumentFilePath, d.LineMapId);
                // The map named by the event is removed from the tracker, so later MapLine calls
                // no longer translate through it.
                _lineTracker.RemoveLineMap(d.LineMapId);
            }
        }

        private CoverageMarkerSet MapMarkerSetLines(CoverageMarkerSet d)
        {
            var updatedMarkers = new CoverageMarker[_lineTracker.LineCountInLatestMap];
            for (var index = 0; index < d.Markers.Length; index++)
            {
                var newIndex = _lineTracker.MapLine(index);
                if (newIndex >= 0)
                {
                    if (newIndex < updatedMarkers.Length)
                        updatedMarkers[newIndex] = d.Markers[index];
                }
            }

            d.Markers = updatedMarkers;
            return d;
        }

        /// <summary>
        /// Does the same relocation through a single map, sized to its ToSize, and returns a new
        /// array without changing the input.
        /// </summary>
        private CoverageMarker[] MapMarkerSetLines(CoverageMarker[] d, DocumentLineMap e)
        {
            var updatedMarkers = new CoverageMarker[e.ToSize];

            for (var index = 0; index < d.Length; index++)
            {
                var newIndex = e.GetUpdatedLineForLine(index);
                if (newIndex >= 0)
                {
                    if (newIndex < updatedMarkers.Length)
                        updatedMarkers[newIndex] = d[index];
                }
            }

            return updatedMarkers;
        }

        public EditorWindowLineTracker LineTracker
        {
            get { return _lineTracker; }
        }

        public void DocumentChanged(bool mappingInformationAvailable)
        {
            var newDocContent = _hostWindow.GetWindowBufferContent();
            // With no buffer content, nothing is remapped or published.
            if (newDocContent == null)
                return;

            IdentifiableLineMap documentMap = null;

            if (mappingInformationAvailable)
            {
                if (_lineTracker == null)
                    throw new Exception("Document changed for document that wasn't opened (" + _hostWindow.DocumentFilePath);

                documentMap = _lineTracker.CreateLineTrackingMap(newDocContent);
                // Markers move with the edit right away, before any recompile.
                _markers.Markers = MapMarkerSetLines(_markers.Markers, documentMap.LineMap);
            }

            // documentMap stays null when no mapping information was requested.
            EventRouter.Publish(new DteProjectItemUpdatedEvent(_hostWindow.DocumentFilePath, newDocContent, documentMap));
        }

        public CoverageMarker[] Markers
        {
            get { return _markers.Markers; }
        }

        /// <summary>
        /// Starting with the preferred line, finds the next coverage marker
        /// that is present in the file, and supplies the line index in the
        /// lineIndex out param.
        /// </summary>
        /// <param name="lineIndex">On input, the desired line index. On output, the final target line index.</param>
        /// <returns>The next nearest marker, or <c>null</c> if none exists</returns>
        public CoverageMarker GetNearestMarkerToLine(ref int lineIndex)
        {
            if (_markers.Markers.Length == 0)
                return null;
            if (lineIndex >= _markers.Markers.Length)
                lineIndex = _markers.Markers.Length - 1;

            while (lineIndex >= 0)
            {
                var marker = _markers.Markers[lineIndex];
                if (marker != null)
                    return marker;
                lineIndex--;
            }

            // When nothing is found, lineIndex ends at -1, and a negative input returns null
            // without changing it.
            return null;
        }
    }
}

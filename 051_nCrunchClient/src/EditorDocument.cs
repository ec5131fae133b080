/*
 * Keeps coverage markers for one open editor buffer in line with the text the user is editing.
 * Open builds a line tracker from the current buffer and subscribes to coverage and line-map
 * events for the document path, and Close removes those subscriptions and drops the tracker and
 * markers. Each edit passed to DocumentChanged records a line map, moves the current markers
 * through it and publishes the update. Coverage that arrives later is pushed through every
 * retained map until a line-map registration event removes that map. Open must run before
 * DocumentChanged is called with mapping information, or it throws.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Synchronisation;
using nCrunch.Core.ChangeTracking;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using SynchronisationEvents = nCrunch.Client.Synchronisation.SynchronisationEvents;

namespace nCrunch.Client
{
	public class EditorDocument
	{
		public UpdatedEditorContent UpdatedEditorContent { get; set; }
		private readonly IEditorDocument _hostWindow;
		private EditorWindowLineTracker _lineTracker;
		/// <summary>
		/// Checked by handlers delivered on the ClientEngine subscription thread, so that events
		/// still in flight after Close are ignored.
		/// </summary>
		private volatile bool _isOpen;
		private CoverageMarkerSet _markerSet = new CoverageMarkerSet();
		private readonly IEditorWindowLineTrackerFactory _editorWindowLineTrackerFactory;

		public EditorDocument(IEditorDocument hostWindow, IEditorWindowLineTrackerFactory editorWindowLineTrackerFactory)
		{
			_editorWindowLineTrackerFactory = editorWindowLineTrackerFactory;
			_hostWindow = hostWindow;
		}

		public void Open()
		{
			_lineTracker = _editorWindowLineTrackerFactory.Create();
			_lineTracker.SetInitialContent(_hostWindow.GetWindowBufferContent());

			EventRouter.SubscribeTo<CodeCoverageUpdatedEvent>(codeCoverageUpdated, EventSubscriptionThread.ClientEngine, _hostWindow.DocumentFilePath);
			EventRouter.SubscribeTo<SynchronisationEvents.LineMapRegisteredEvent>(lineMapRegistered, EventSubscriptionThread.ClientEngine, _hostWindow.DocumentFilePath);

			// Set only after the tracker exists and the subscriptions are in place, so handlers
			// never run against a missing tracker.
			_isOpen = true;

			EventRouter.Publish(new DteEditorWindowOpenedEvent(_hostWindow.DocumentFilePath));
		}

		public void Close()
		{
			EventRouter.UnsubscribeFrom<CodeCoverageUpdatedEvent>(codeCoverageUpdated, _hostWindow.DocumentFilePath);
			EventRouter.UnsubscribeFrom<SynchronisationEvents.LineMapRegisteredEvent>(lineMapRegistered, _hostWindow.DocumentFilePath);
			_isOpen = false;

			// A fresh empty set means a reopened window starts with no markers.
			_markerSet = new CoverageMarkerSet();
			_lineTracker = null;

			EventRouter.Publish(new DteEditorWindowClosedEvent(_hostWindow.DocumentFilePath));
			EventRouter.Publish(new SynchronisationEvents.DteProjectItemInvalidatedEvent(_hostWindow.DocumentFilePath));
		}

		/// <summary>
		/// A non-null NewMarkerSet replaces all markers, while a null one means the event carries
		/// only deltas.
		/// </summary>
		private void codeCoverageUpdated(CodeCoverageUpdatedEvent e)
		{
			if (_isOpen)
			{
				if (e.NewMarkerSet != null)
				{
					applyFullMarkerRefreshUpdate(e);
				}
				else
				{
					applyPartialMarkerUpdate(e);
				}
				_hostWindow.UpdateMarkers();
			}
		}

		private void applyPartialMarkerUpdate(CodeCoverageUpdatedEvent e)
		{
			// Only the delta path checks the path, because deltas are applied into the existing
			// set by index.
			if (!e.DocumentFilePath.Equals(_hostWindow.DocumentFilePath))
			{
				Logger.LogLine("Editor document filename has changed, ignoring marker updates.");
				return;
			}

			if (_lineTracker.RetainedMapCount > 0)
			{
				Logger.LogLine("Mapping partially updated coverage for {0} using {1} retained maps", _hostWindow.DocumentFilePath, _lineTracker.RetainedMapCount);
				foreach (CoverageMarkerDelta markerUpdate in e.DeltaSet.MarkerUpdates)
				{
					var latestLineNumber = _lineTracker.GetLineUpdatedLineNumber(markerUpdate.LineIndex);

					if (latestLineNumber >= 0 && latestLineNumber < _markerSet.Markers.Length)
						markerUpdate.LineIndex = latestLineNumber;
					else
						markerUpdate.LineIndex = -1;
				}
			}
			else
			{
				Logger.LogLine("No retained maps to be applied to partial code coverage update for: {0}", e.ToString());
			}

			e.DeltaSet.ApplyUpdates(_markerSet);
		}

		/// <summary>
		/// The whole set is replaced, and when maps are retained its length becomes the tracker's
		/// latest line count.
		/// </summary>
		private void applyFullMarkerRefreshUpdate(CodeCoverageUpdatedEvent e)
		{
			if (_lineTracker.RetainedMapCount > 0)
			{
				Logger.LogLine("Mapping new coverage for {0} using {1} retained maps", _hostWindow.DocumentFilePath, _lineTracker.RetainedMapCount);
				_markerSet = _lineTracker.MapMarkersToLatestLinePositionsUsingAllRetainedMaps(e.NewMarkerSet);
			}
			else
			{
				Logger.LogLine("No retained maps to be applied to new code coverage for: {0}", e.ToString());
				_markerSet = e.NewMarkerSet;
			}
		}

		/// <summary>
		/// Removes the map with that id, so later coverage is no longer shifted through it.
		/// </summary>
		private void lineMapRegistered(SynchronisationEvents.LineMapRegisteredEvent e)
		{
			if (_isOpen)
			{
				Logger.LogLine("Removing retained map for {0}: {1}", e.DocumentFilePath, e.LineMapId);
				_lineTracker.RemoveLineMap(e.LineMapId);
			}
		}

		public EditorWindowLineTracker LineTracker { get { return _lineTracker; } }

		public void DocumentChanged(bool mappingInformationAvailable, UpdatedEditorContent updatedEditorContent)
		{
			// A null content is ignored completely, leaving the stored content, the markers and
			// the published events unchanged.
			if (updatedEditorContent == null)
				return;

			UpdatedEditorContent = updatedEditorContent;

			IdentifiableLineMap lineMap = null;
			if (mappingInformationAvailable)
			{
				if (_lineTracker == null)
				{
					throw new System.Exception("Line tracker is null for document: " + _hostWindow.DocumentFilePath);
				}
				// The new map is retained for coverage still pending, while the markers already
				// shown are moved at once through this single map.
				lineMap = _lineTracker.CreateLineTrackingMapForUpdatedContent(updatedEditorContent);
				_markerSet.Markers = CoverageMarker.MapMarkersToLatestLinePositionsUsingSingleMap(_markerSet.Markers, lineMap.LineMap);
			}

			// Published with a null map when no mapping information was available.
			EventRouter.Publish(new SynchronisationEvents.DteProjectItemUpdatedEvent(_hostWindow.DocumentFilePath, updatedEditorContent, lineMap));
		}

		public CoverageMarker[] Markers { get { return _markerSet.Markers; } }

		/// <summary>
		/// Searches backward from lineIndex, and the ref parameter reports the line where the
		/// marker was found. For example, with markers [A, null, null] and lineIndex 5, the index
		/// is clamped to 2 and the search walks down to 0, returning A with lineIndex 0. When no
		/// marker is found the result is null and lineIndex ends at -1, or stays unchanged if the
		/// array is empty.
		/// </summary>
		public CoverageMarker GetNearestMarkerToLine(ref int lineIndex)
		{
			if (_markerSet.Markers.Length == 0)
				return null;

			if (lineIndex >= _markerSet.Markers.Length)
				lineIndex = _markerSet.Markers.Length - 1;

			while (lineIndex >= 0)
			{
				var result = _markerSet.Markers[lineIndex];
				if (result != null)
					return result;

				lineIndex--;
			}

			return null;
		}
	}

	/// <summary>
	/// Retains line maps in the order they were created, together with the line count of the newest
	/// content.
	/// </summary>
	public class EditorWindowLineTracker
	{
		private readonly List<IdentifiableLineMap> _lineMaps = new List<IdentifiableLineMap>();
		private readonly IDocumentTrackingManager _documentTrackingManager;

		public EditorWindowLineTracker(IDocumentTrackingManager documentTrackingManager)
		{
			_documentTrackingManager = documentTrackingManager;
		}

		public void SetInitialContent(UpdatedEditorContent content)
		{
			LineCountInLatestMap = _documentTrackingManager.SetInitialContent(content.SplitNewContent);
		}

		public IdentifiableLineMap CreateLineTrackingMapForUpdatedContent(UpdatedEditorContent updatedEditorContent)
		{
			var lineMap = new IdentifiableLineMap(_documentTrackingManager.CreateDocumentLineMap(updatedEditorContent));
			_lineMaps.Add(lineMap);

			LineCountInLatestMap = updatedEditorContent.NumberOfLines;

			return lineMap;
		}

		/// <summary>
		/// Feeds the index through each map from oldest to newest. For example, if one map takes 3
		/// to 5 and the next takes 5 to 4, the result is 4.
		/// </summary>
		public int GetLineUpdatedLineNumber(int lineIndex)
		{
			foreach (var map in _lineMaps.Select(m => m.LineMap))
			{
				lineIndex = map.GetUpdatedLineForLine(lineIndex);
			}
			return lineIndex;
		}

		public void RemoveLineMap(System.Guid mapId)
		{
			_lineMaps.RemoveAll(x => x.Id == mapId);
		}

		/// <summary>
		/// Markers whose mapped line falls outside the latest line count are dropped. The array is
		/// replaced on the set that was passed in, and that same set is returned.
		/// </summary>
		public CoverageMarkerSet MapMarkersToLatestLinePositionsUsingAllRetainedMaps(CoverageMarkerSet markerSet)
		{
			CoverageMarker[] updatedMarkers = new CoverageMarker[LineCountInLatestMap];

			for (int lineIndex = 0; lineIndex < markerSet.Markers.Length; lineIndex++)
			{
				var updatedLineIndex = GetLineUpdatedLineNumber(lineIndex);

				if (updatedLineIndex >= 0 && updatedLineIndex < updatedMarkers.Length)
					updatedMarkers[updatedLineIndex] = markerSet.Markers[lineIndex];
			}

			markerSet.Markers = updatedMarkers;

			return markerSet;
		}

		public int RetainedMapCount { get { return _lineMaps.Count; } }
		public int LineCountInLatestMap { get; private set; }
	}
}

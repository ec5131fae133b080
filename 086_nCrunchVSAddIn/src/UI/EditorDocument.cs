/*
 * Keeps the coverage markers for one editor buffer aligned with the buffer's lines while it is
 * edited. Open creates a line tracker seeded with the current buffer text and subscribes to
 * coverage and line-map events filtered by this document's path. Close drops the markers and
 * tracker, unsubscribes, and publishes closed and invalidated events. Coverage arrives either as a
 * whole replacement set or as deltas; while the tracker retains line maps, line indices are
 * translated through it. DocumentChanged remaps the existing markers after edits and publishes the
 * new content together with the map that produced it.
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
		private readonly IEditorWindow hostWindow;
		private readonly ITextTrackingPointFactory trackingPointFactory;
		/// <summary>
		/// Created by Open and set to null by Close; DocumentChanged with mapping requires it.
		/// </summary>
		private EditorWindowLineTracker lineTracker;
		private bool isOpen;
		/// <summary>
		/// Replaced wholesale on Close and on a coverage replacement, so holders of the old Markers
		/// array keep stale data.
		/// </summary>
		private CoverageMarkerSet coverageMarkers = new CoverageMarkerSet();

		public EditorDocument(IEditorWindow hostWindow, ITextTrackingPointFactory trackingPointFactory)
		{
			this.trackingPointFactory = trackingPointFactory;
			this.hostWindow = hostWindow;
		}

		public void Open()
		{
			lineTracker = new EditorWindowLineTracker(trackingPointFactory);
			lineTracker.SetInitialContent(hostWindow.GetWindowBufferContent());

			EventRouter.SubscribeTo<CodeCoverageUpdatedEvent>(ApplyCoverageMarkerChanges, EventSubscriptionThread.UIThread, hostWindow.DocumentFilePath);
			EventRouter.SubscribeTo<LineMapRegisteredEvent>(OnDocumentLineMapRegistered, EventSubscriptionThread.UIThread, hostWindow.DocumentFilePath);
			isOpen = true;

			EventRouter.Publish(new DteEditorWindowOpenedEvent(hostWindow.DocumentFilePath));
		}

		public void Close()
		{
			EventRouter.UnsubscribeFrom<CodeCoverageUpdatedEvent>(ApplyCoverageMarkerChanges, hostWindow.DocumentFilePath);
			EventRouter.UnsubscribeFrom<LineMapRegisteredEvent>(OnDocumentLineMapRegistered, hostWindow.DocumentFilePath);
			coverageMarkers = new CoverageMarkerSet();
			lineTracker = null;
			isOpen = false;

			EventRouter.Publish(new DteEditorWindowClosedEvent(hostWindow.DocumentFilePath));
			EventRouter.Publish(new DteProjectItemInvalidatedEvent(hostWindow.DocumentFilePath));
		}

		/// <summary>
		/// Updates are ignored while closed. After applying either form, the host window is asked
		/// to redraw its markers.
		/// </summary>
		private void ApplyCoverageMarkerChanges(CodeCoverageUpdatedEvent d)
		{
			if (isOpen)
			{
				if (d.NewMarkerSet != null)
				{
					ApplyCoverageMarkerReplacement(d);
				}
				else
				{
					ApplyCoverageMarkerDeltas(d);
				}

				hostWindow.UpdateMarkers();
			}
		}

		private void ApplyCoverageMarkerDeltas(CodeCoverageUpdatedEvent d)
		{
			if (!d.DocumentFilePath.Equals(hostWindow.DocumentFilePath))
			{
				Logger.LogLine("Dropping event for unrelated document");
				return;
			}

			if (lineTracker.RetainedMapCount > 0)
			{
				Logger.LogLine("Attempting to map {0} from {1} line maps", hostWindow.DocumentFilePath, lineTracker.RetainedMapCount);
				foreach (var delta in d.DeltaSet.MarkerUpdates)
				{
					var updatedLine = lineTracker.MapLine(delta.LineIndex);
					if ((updatedLine >= 0) && (updatedLine < coverageMarkers.Markers.Length))
					{
						delta.LineIndex = updatedLine;
					}
					else
					{
						delta.LineIndex = -1;
					}
				}
			}
			else
			{
				Logger.LogLine("Applying deltas without mapping for {0} {1}", d);
			}

			d.DeltaSet.ApplyUpdates(coverageMarkers);
		}

		/// <summary>
		/// The whole set is taken as given when no maps are retained, or otherwise has its lines
		/// remapped first.
		/// </summary>
		private void ApplyCoverageMarkerReplacement(CodeCoverageUpdatedEvent d)
		{
			if (lineTracker.RetainedMapCount > 0)
			{
				Logger.LogLine("Mapping markers replacement for {0} from {1} line maps", hostWindow.DocumentFilePath, lineTracker.RetainedMapCount);
				coverageMarkers = MapUpdatedMarkerLines(d.NewMarkerSet);
			}
			else
			{
				Logger.LogLine("Applying markers replacement without mapping for {0} {1}", d);
				coverageMarkers = d.NewMarkerSet;
			}
		}

		/// <summary>
		/// Once the engine has registered a map, the tracker stops retaining it. When none remain,
		/// later coverage is applied without mapping.
		/// </summary>
		private void OnDocumentLineMapRegistered(LineMapRegisteredEvent d)
		{
			if (isOpen)
			{
				Logger.LogLine("Removing retained map for {0}, id {1}", d.DocumentFilePath, d.LineMapId);
				lineTracker.RemoveLineMap(d.LineMapId);
			}
		}

		/// <summary>
		/// Builds an array sized to the latest map's line count and moves each marker to its mapped
		/// line. Negative or too-large targets are dropped and unfilled lines stay null. For
		/// example, with 4 lines, MapLine(0)=0, MapLine(1)=-1 and MapLine(2)=3, the result is [m0,
		/// null, null, m2]. The passed set is modified and returned.
		/// </summary>
		private CoverageMarkerSet MapUpdatedMarkerLines(CoverageMarkerSet d)
		{
			var result = new CoverageMarker[lineTracker.LineCountInLatestMap];
			for (var sourceLineIndex = 0; sourceLineIndex < d.Markers.Length; sourceLineIndex++)
			{
				var targetLineIndex = lineTracker.MapLine(sourceLineIndex);

				if (targetLineIndex >= 0)
				{
					if (targetLineIndex < result.Length)
					{
						result[targetLineIndex] = d.Markers[sourceLineIndex];
					}
				}
			}

			d.Markers = result;
			return d;
		}

		/// <summary>
		/// Same placement rule, but through a single map, sized to the map's ToSize.
		/// </summary>
		private CoverageMarker[] MapUpdatedMarkerLines(CoverageMarker[] markersToMap, DocumentLineMap lineMap)
		{
			var result = new CoverageMarker[lineMap.ToSize];
			for (var sourceLineIndex = 0; sourceLineIndex < markersToMap.Length; sourceLineIndex++)
			{
				var targetLineIndex = lineMap.GetUpdatedLineForLine(sourceLineIndex);

				if (targetLineIndex >= 0)
				{
					if (targetLineIndex < result.Length)
					{
						result[targetLineIndex] = markersToMap[sourceLineIndex];
					}
				}
			}

			return result;
		}

		public EditorWindowLineTracker LineTracker => lineTracker;

		/// <summary>
		/// A null buffer read, which happens when the window is closed or has no document,
		/// publishes nothing. With mapping, the existing markers are shifted in place through the
		/// new map so the gutter follows the edit; without it, the event carries a null map.
		/// </summary>
		public void DocumentChanged(bool mappingInformationAvailable)
		{
			var windowContent = hostWindow.GetWindowBufferContent();
			if (windowContent == null)
			{
				return;
			}

			IdentifiableLineMap newMap = null;
			if (mappingInformationAvailable)
			{
				// Mapping needs the tracker that Open creates.
				if (lineTracker == null)
				{
					throw new Exception("Attempted to map content when line tracker hadn't been initialised for " + hostWindow.DocumentFilePath);
				}

				newMap = lineTracker.CreateLineTrackingMap(windowContent);
				coverageMarkers.Markers = MapUpdatedMarkerLines(coverageMarkers.Markers, newMap.LineMap);
			}

			EventRouter.Publish(new DteProjectItemUpdatedEvent(hostWindow.DocumentFilePath, windowContent, newMap));
		}

		public CoverageMarker[] Markers => coverageMarkers.Markers;

		/// <summary>
		/// Clamps the line into range, then walks upward to the nearest non-null marker and leaves
		/// lineIndex on that marker's line. For example, with 5 markers, a start line of 8 and only
		/// marker 3 set, it returns marker 3 with lineIndex 3. If nothing is found it returns null
		/// with lineIndex -1.
		/// </summary>
		public CoverageMarker GetNearestMarkerToLine(ref int lineIndex)
		{
			if (coverageMarkers.Markers.Length == 0)
			{
				return null;
			}

			if (lineIndex >= coverageMarkers.Markers.Length)
			{
				lineIndex = coverageMarkers.Markers.Length - 1;
			}

			while (lineIndex >= 0)
			{
				var result = coverageMarkers.Markers[lineIndex];
				if (result != null)
				{
					return result;
				}

				lineIndex--;
			}

			return null;
		}
	}
}

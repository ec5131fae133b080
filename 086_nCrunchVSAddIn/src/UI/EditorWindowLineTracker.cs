/*
 * Keeps a tracking point for each line of an editor buffer so that line numbers from earlier
 * snapshots can be translated to current ones. SetInitialContent seeds the points from the
 * starting text. Each later CreateLineTrackingMap call refreshes the previous snapshot's points,
 * records every line that moved in a DocumentLineMap, creates points for lines left without one,
 * and retains the resulting map. MapLine then passes a line index through all retained maps in the
 * order they were added, and RemoveLineMap drops one by its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.VSAddIn.UI
{
	public class EditorWindowLineTracker
	{
		private int _latestMapLineCount;
		private readonly ITextTrackingPointFactory _trackingPointFactory;
		/// <summary>
		/// Indexed by line in the most recent snapshot; a slot stays null when no tracking point
		/// landed on that line.
		/// </summary>
		private IList<TextTrackingPoint> _latestMapLines = new List<TextTrackingPoint>();
		/// <summary>
		/// Kept in creation order, which MapLine relies on when chaining the maps.
		/// </summary>
		private readonly List<IdentifiableLineMap> _retainedMaps = new List<IdentifiableLineMap>();

		public EditorWindowLineTracker(ITextTrackingPointFactory trackingPointFactory)
		{
			_trackingPointFactory = trackingPointFactory;
		}

		public int LineCountInLatestMap => _latestMapLineCount;

		public void SetInitialContent(string content)
		{
			var newDocumentLines = content.SplitByLineEndings();
			var newMapLines = new TextTrackingPoint[newDocumentLines.Length];

			RefreshMapDocumentLinesFromTrackingPoints(newMapLines, newDocumentLines);

			_latestMapLines = newMapLines;
			_latestMapLineCount = newDocumentLines.Length;
		}

		public IdentifiableLineMap CreateLineTrackingMap(string newContent)
		{
			var newDocumentLines = newContent.SplitByLineEndings();
			var newMapLines = new TextTrackingPoint[newDocumentLines.Length];
			// Old points must be carried over before new ones are created, so the refresh below
			// only fills lines that no surviving point claimed.
			var diffMap = CreateNewLinesFromTrackingPointsAndFindChanges(newMapLines, newDocumentLines.Length);
			RefreshMapDocumentLinesFromTrackingPoints(newMapLines, newDocumentLines);
			
			_latestMapLines = newMapLines;
			_latestMapLineCount = newDocumentLines.Length;

			var newLineTrackingMap = new IdentifiableLineMap(diffMap);
			_retainedMaps.Add(newLineTrackingMap);

			return newLineTrackingMap;
		}

		private void RefreshMapDocumentLinesFromTrackingPoints(IList<TextTrackingPoint> newMapLines, string[] newDocumentLines)
		{
			for (var i = 0; i < newMapLines.Count; i++)
			{
				// A slot already filled by a carried-over point keeps that point, so its position
				// history across snapshots is preserved.
				if (newMapLines[i] != null)
					continue;

				var columnPosition = CalculateFirstCharacterPosition(newDocumentLines[i]);
				var trackingPoint = _trackingPointFactory.CreateTrackingPointForLine(i, columnPosition);

				// The factory may return null, or a point whose LineIndex differs from i; such a
				// point is stored at its own index, and is discarded if that index is outside the
				// new line count.
				if (trackingPoint != null && trackingPoint.LineIndex >= 0 && trackingPoint.LineIndex < newMapLines.Count)
					newMapLines[trackingPoint.LineIndex] = trackingPoint;
			}
		}

		private DocumentLineMap CreateNewLinesFromTrackingPointsAndFindChanges(IList<TextTrackingPoint> newMapLines, int newDocumentLineCount)
		{
			var diffMap = new DocumentLineMap(_latestMapLineCount, newDocumentLineCount);

			// Walking downwards means that when several old lines collapse onto the same new line,
			// the lowest original index is written last and keeps the slot.
			for (var i = _latestMapLines.Count - 1; i >= 0; i--)
			{
				if (_latestMapLines[i] == null)
					continue;

				var trackingPoint = _latestMapLines[i];
				trackingPoint.Refresh();

				// A negative index, or one past the end of the new content, means the line no
				// longer exists, so the point is dropped and no mapping is recorded for it.
				if (trackingPoint.LineIndex < 0)
					continue;

				if (trackingPoint.LineIndex >= newMapLines.Count)
					continue;

				if (trackingPoint.LineIndex != i)
					diffMap.MapLine(i, trackingPoint.LineIndex);

				newMapLines[trackingPoint.LineIndex] = trackingPoint;
			}

			diffMap.DeleteFoldedLines();
			return diffMap;
		}

		private static int CalculateFirstCharacterPosition(string text)
		{
			// Returns the index of the first character that is not a space, tab or carriage
			// return, e.g. 3 for "\t  x"; an empty or all-whitespace line gives 0.
			for (var lineCharacterNum = 0; lineCharacterNum < text.Length; lineCharacterNum++)
				if (text[lineCharacterNum] != ' ' && text[lineCharacterNum] != '\t' && text[lineCharacterNum] != '\r')
					return lineCharacterNum;
			return 0;
		}

		public int MapLine(int lineIndex)
		{
			// Each retained map receives the output of the previous one, so a line from an old
			// snapshot is carried forward step by step through every later change.
			lineIndex = _retainedMaps.Select(x => x.Map).Aggregate(lineIndex, (current, retainedMap) => retainedMap.GetUpdatedLineForLine(current));
			return lineIndex;
		}

		public void RemoveLineMap(Guid mapId)
		{
			_retainedMaps.RemoveAll(m => m.Id == mapId);
		}

		public int RetainedMapCount => _retainedMaps.Count;
	}
}

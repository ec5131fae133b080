/*
 * Keeps one tracking point per line of the last tracked editor content, stored at the index of the
 * line the point currently sits on. On each update it refreshes the existing points and moves them
 * to the lines they now report, recording each move in a DocumentLineMap. It then fills the
 * remaining empty lines with new points. _trackingPoints and _lastTrackedContentLineCount carry
 * this state from one update to the next.
 */
using System.Collections.Generic;
using nCrunch.Core.ChangeTracking;
using nCrunch.Client;

namespace nCrunch.VSAddIn.UI
{
    public class VsTrackingPointManager : IDocumentTrackingManager
    {
        private readonly ITextTrackingPointFactory _trackingPointFactory;

        private IList<TextTrackingPoint> _trackingPoints = new List<TextTrackingPoint>();

        private int _lastTrackedContentLineCount;

        public VsTrackingPointManager(ITextTrackingPointFactory trackingPointFactory)
        {
            _trackingPointFactory = trackingPointFactory;
        }

        public DocumentLineMap CreateDocumentLineMap(UpdatedEditorContent updatedContentInLines)
        {
            // The new array is sized to the new line count. SplitNewContent must hold at least
            // that many entries, because createMissingTrackingPoints indexes it for every empty
            // slot.
            TextTrackingPoint[] trackingPoints = new TextTrackingPoint[updatedContentInLines.NumberOfLines];
            DocumentLineMap documentLineMap = realignExistingTrackingPoints(trackingPoints, updatedContentInLines.NumberOfLines);
            // This runs after the realignment, so only lines that no surviving point moved onto
            // get new points.
            createMissingTrackingPoints(trackingPoints, updatedContentInLines.SplitNewContent);

            _trackingPoints = trackingPoints;
            _lastTrackedContentLineCount = updatedContentInLines.NumberOfLines;

            return documentLineMap;
        }

        /// <summary>
        /// Starts from an empty array, so all earlier points are replaced. The return value is the
        /// number of lines.
        /// </summary>
        public int SetInitialContent(string[] contentInLines)
        {
            return createMissingTrackingPoints(new TextTrackingPoint[contentInLines.Length], contentInLines);
        }

        private int createMissingTrackingPoints(IList<TextTrackingPoint> trackingPoints, IList<string> contentInLines)
        {
            for (int i = 0; i < trackingPoints.Count; i++)
            {
                if (trackingPoints[i] != null) continue;

                int firstContentCharIndex = getFirstCharIndexInLine(contentInLines[i]);
                // The marker is placed at the first non-whitespace character of line i.
                TextTrackingPoint trackedPoint = _trackingPointFactory.CreateTrackingPointForLine(i, firstContentCharIndex);
                // The point is stored at the line the marker reports, which can differ from i. A
                // null point or a line outside the array is skipped, leaving that slot empty.
                if (trackedPoint == null || trackedPoint.LineIndex < 0 || trackedPoint.LineIndex >= trackingPoints.Count) continue;
                    
                trackingPoints[trackedPoint.LineIndex] = trackedPoint;
            }

            _trackingPoints = trackingPoints;
            _lastTrackedContentLineCount = contentInLines.Count;
            
            return _lastTrackedContentLineCount;
        }

        private DocumentLineMap realignExistingTrackingPoints(IList<TextTrackingPoint> trackingPoints, int totalLines)
        {
            // The map is built from the old and new line counts. For example, with 10 old lines
            // and 2 lines inserted at the top, it is created for 10 and 12 lines.
            DocumentLineMap documentLineMap = new DocumentLineMap(_lastTrackedContentLineCount, totalLines);

            // The loop runs from the last old point down to the first. If two points refresh onto
            // the same line, the one with the lower old index is written last and keeps the slot.
            for (int i = _trackingPoints.Count - 1; i >= 0; i--)
                if (_trackingPoints[i] != null)
                {
                    TextTrackingPoint textTrackingPoint = _trackingPoints[i];
                    textTrackingPoint.Refresh();

                    // A point that now reports a line outside the new range is dropped from the
                    // array.
                    if (textTrackingPoint.LineIndex >= 0 &&
                        textTrackingPoint.LineIndex < trackingPoints.Count)
                    {
                        if (textTrackingPoint.LineIndex != i)
                            documentLineMap.MapLine(i, textTrackingPoint.LineIndex);

                        trackingPoints[textTrackingPoint.LineIndex] = textTrackingPoint;
                    }
                }

            documentLineMap.DeleteFoldedItems();

            return documentLineMap;
        }

        /// <summary>
        /// Leading spaces, tabs and carriage returns are skipped, so "\t\tfoo" gives 2. A line that
        /// is empty or all whitespace gives 0.
        /// </summary>
        private static int getFirstCharIndexInLine(string line)
        {
            for (int i = 0; i < line.Length; i++)
                if (line[i] != ' ' && line[i] != '\t' && line[i] != '\r')
                    return i;

            return 0;
        }
    }
}

/*
 * Builds per-line character maps between an old and a new version of an editor document on demand
 * and caches them, using a line map to pair each old line with its updated line.
 */
using nCrunch.Client.Model;
using nCrunch.Common.Containers;
using nCrunch.Core.ChangeTracking;
using System.Collections.Generic;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class LineColumnMapIndex
    {
        private readonly DocumentLineMap _lineMap;
        private readonly UpdatedEditorContent _newContent;
        private readonly UpdatedEditorContent _oldContent;
        private readonly Dictionary<int, DocumentLineColumnMap> _columnMapsByLineIndex = new Dictionary<int, DocumentLineColumnMap>();

        public LineColumnMapIndex(DocumentLineMap lineMap, UpdatedEditorContent newContent, UpdatedEditorContent oldContent)
        {
            _lineMap = lineMap;
            _newContent = newContent;
            _oldContent = oldContent;
        }

        /// <summary>
        /// Returns the cached map if there is one. Otherwise it maps the old line to its updated
        /// line and, when both are in range and their text differs, generates a character change
        /// map. A generated map with no changes is stored as DocumentLineColumnMap.Empty. Unchanged
        /// or out-of-range lines return null, which is not cached, so they are recomputed on each
        /// call.
        /// </summary>
        public DocumentLineColumnMap GetColumnMapForLine(int lineIndex)
        {
            var previouslyGeneratedMap = _columnMapsByLineIndex.TryGet(lineIndex);
            if (previouslyGeneratedMap != null)
                return previouslyGeneratedMap;

            var updatedLineIndex = _lineMap.GetUpdatedLineForLine(lineIndex);

            if (lineIndex < _oldContent.SplitNewContent.Length && updatedLineIndex < _newContent.SplitNewContent.Length && updatedLineIndex >= 0 && lineIndex >= 0)
            {
                var oldLineString = _oldContent.SplitNewContent[lineIndex];
                var newLineString = _newContent.SplitNewContent[updatedLineIndex];

                if (updatedLineIndex >= 0 && oldLineString != newLineString)
                    previouslyGeneratedMap = LineMapGenerator.GenerateMapFromTextCharChanges(oldLineString, newLineString);
            }

            if (previouslyGeneratedMap != null && !previouslyGeneratedMap.HasChanges())
                previouslyGeneratedMap = DocumentLineColumnMap.Empty;

            if (previouslyGeneratedMap != null)
                _columnMapsByLineIndex[lineIndex] = previouslyGeneratedMap;

            return previouslyGeneratedMap;
        }
    }
}

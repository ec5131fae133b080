/*
 * Builds maps from an old text to a new one by running a Myers diff and recording each insert and
 * delete edit on a new map. Edits of any other type are not recorded. The line map compares 64-bit
 * FNV hashes of whole lines, and the char map compares raw characters.
 */
using System.Linq;
using nCrunch.Client.Model.Diff;
using nCrunch.Common;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.Model
{
    public static class LineMapGenerator
    {
        public static DocumentLineMap GenerateMapFromTextLineChanges(string oldText, string newText)
        {
            // Hashing each line lets the diff compare whole lines as single ulong values.
            var oldLineHashes =
                oldText.SplitByLineEndings().Select(s => s.ComputeFNV64Hash()).ToArray();
            var newLineHashes =
                newText.SplitByLineEndings().Select(s => s.ComputeFNV64Hash()).ToArray();

            var editScript = new MyersDiff<ulong>(oldLineHashes, newLineHashes).Execute();

            var diffMap = new DocumentLineMap(oldLineHashes.Length, newLineHashes.Length);

            foreach (var edit in editScript)
            {
                // Both inserts and deletions are recorded at StartA, the edit's position in the
                // old sequence.
                if (edit.EditType == EditType.Insert)
                    diffMap.MapInsert(edit.StartA, edit.Length);
                else if (edit.EditType == EditType.Delete)
                    diffMap.MapDeletion(edit.StartA, edit.Length);
            }

            return diffMap;
        }

        public static DocumentLineColumnMap GenerateMapFromTextCharChanges(string oldText, string newText)
        {
            var oldCharMap = oldText.ToArray();
            var newCharMap = newText.ToArray();

            var editScript = new MyersDiff<char>(oldCharMap, newCharMap).Execute();

            // The map is sized from the old and new character counts, so positions are character
            // offsets across the whole text, line endings included.
            var diffMap = new DocumentLineColumnMap(oldCharMap.Length, newCharMap.Length);

            foreach (var edit in editScript)
            {
                if (edit.EditType == EditType.Insert)
                    diffMap.MapInsert(edit.StartA, edit.Length);
                else if (edit.EditType == EditType.Delete)
                    diffMap.MapDeletion(edit.StartA, edit.Length);
            }

            return diffMap;
        }
    }
}

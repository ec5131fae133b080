/*
 * A list box that shows project paths as "file (directory)" text and turns that text back into
 * paths when read. Items are stored only as sorted display strings. Adding merges the new entries,
 * re-sorts the list and selects what was added, while removing matches by display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class ProjectPathListBox : ListBox
    {
        public void SetProjectPaths(IEnumerable<string> projectPaths)
        {
            Items.Clear();

            var objects = projectPaths.Select(ToDisplayText);

            // Sorting is done on display text, so entries are ordered by file name rather than by
            // directory.
            foreach (var str in objects.OrderBy(o => o).ToArray())
                Items.Add(str);
        }

        public string[] GetProjectPaths()
        {
            return Items.OfType<object>().Select(GetItemPath).ToArray();
        }

        public string[] GetSelectedProjectPaths()
        {
            return SelectedItems.OfType<object>().Select(GetSelectedItemPath).ToArray();
        }

        public void AddProjectPaths(string[] projectPaths)
        {
            var strList = Items.OfType<object>().Select(o => o.ToString()).ToList();
            var stringSet = new HashSet<string>();

            foreach (var projectPath in projectPaths)
            {
                var str = ToDisplayText(projectPath);
                stringSet.Add(str);
                strList.Add(str);
            }

            // Clearing also drops the old selection, so afterwards only the items whose text
            // matches an added path are selected.
            Items.Clear();
            foreach (var str in strList.OrderBy(o => o))
                Items.Add(str);

            for (var index = 0; index < Items.Count; ++index)
            {
                var obj = Items[index];
                if (stringSet.Contains(obj.ToString()))
                    SetSelected(index, true);
            }
        }

        public void RemoveProjectPaths(string[] projectPathsToRemove)
        {
            var hashSet = projectPathsToRemove.Select(ToDisplayText).ToHashSet();

            // The items are copied to an array first because Items is changed inside the loop.
            foreach (var str in Items.OfType<object>().Select(o => o.ToString()).ToArray())
            {
                if (hashSet.Contains(str))
                    Items.Remove(str);
            }
        }

        /// <summary>
        /// Example: C:\a\b.csproj becomes "b.csproj (C:\a)". A bare file name has an empty
        /// directory part and is shown as the name alone.
        /// </summary>
        private string ToDisplayText(string projectPath)
        {
            var fileName = Path.GetFileName(projectPath);
            var directoryName = Path.GetDirectoryName(projectPath);
            return directoryName.IsEmptyOrNull() ? fileName : fileName + " (" + directoryName + ")";
        }

        /// <summary>
        /// Reverses ToDisplayText. For "b.csproj (C:\a)" the separator is at index 8 and the
        /// directory starts at 10, running 15 - 10 - 1 = 4 characters to give "C:\a" and then
        /// C:\a\b.csproj. Text without a closing parenthesis is returned unchanged.
        /// </summary>
        private string ToProjectPath(string displayText)
        {
            if (!displayText.EndsWith(")"))
                return displayText;

            var separatorIndex = displayText.IndexOf(" (");
            var fileName = displayText.Substring(0, separatorIndex);
            var directoryStart = separatorIndex + " (".Length;
            return Path.Combine(displayText.Substring(directoryStart, displayText.Length - directoryStart - 1), fileName);
        }

        private string GetItemPath(object item)
        {
            return ToProjectPath(item.ToString());
        }

        private string GetSelectedItemPath(object item)
        {
            return ToProjectPath(item.ToString());
        }
    }
}

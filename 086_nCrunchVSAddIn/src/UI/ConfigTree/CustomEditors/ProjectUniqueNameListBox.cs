/*
 * A list box of project unique names kept in sorted order, which the dependencies dialog uses to
 * move names between its two lists. Items are the strings exactly as given, with no path
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class ProjectUniqueNameListBox : ListBox
    {
        /// <summary>
        /// Despite its name, it stores the strings exactly as given; the list is cleared first, so
        /// this replaces the contents.
        /// </summary>
        public void SetProjectPaths(IEnumerable<string> uniqueNames)
        {
            Items.Clear();

            foreach (var str in uniqueNames.OrderBy(o => o).ToArray())
                Items.Add(str);
        }

        public string[] GetUniqueProjectNames()
        {
            return Items.OfType<object>().Select(o => o.ToString()).ToArray();
        }

        public string[] GetSelectedProjectUniqueName()
        {
            return SelectedItems.OfType<object>().Select(o => o.ToString()).ToArray();
        }

        public void AddProjectUniqueNames(string[] uniqueNames)
        {
            var strList = Items.OfType<object>().Select(o => o.ToString()).ToList();
            var stringSet = new HashSet<string>();

            foreach (var uniqueName in uniqueNames)
            {
                stringSet.Add(uniqueName);
                strList.Add(uniqueName);
            }

            // Rebuilding from the merged list re-sorts it and clears the old selection. The loop
            // below then selects just the names that were added, so the user sees what moved.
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

        public void RemoveProjectUniqueName(string[] projectsToRemove)
        {
            var hashSet = projectsToRemove.ToHashSet();

            // Snapshot to an array because items are removed during the loop.
            foreach (var str in Items.OfType<object>().Select(o => o.ToString()).ToArray())
            {
                if (hashSet.Contains(str))
                    Items.Remove(str);
            }
        }
    }
}

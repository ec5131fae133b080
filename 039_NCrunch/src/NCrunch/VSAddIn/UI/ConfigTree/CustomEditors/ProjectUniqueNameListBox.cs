/*
 * Keeps project unique names in a sorted multi-select list. The displayed text is the stored text,
 * so the getters return item texts unchanged. Adding rebuilds the list in sorted order and selects
 * only the new names, and removal drops every item whose text is in the given set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class ProjectUniqueNameListBox : ListBox
    {
        public ProjectUniqueNameListBox()
        {
            SelectionMode = SelectionMode.MultiExtended;
        }

        /// <summary>
        /// Takes unique names and sorts them with the default string comparer before adding them.
        /// </summary>
        public void SetProjectPaths( IEnumerable<string> uniqueNames )
        {
            Items.Clear();
            foreach ( var value in uniqueNames.OrderBy( v => v ).ToArray() )
                Items.Add( value );
        }

        public string[] GetUniqueProjectNames()
        {
            return Items.OfType<object>().Select( i => i.ToString() ).ToArray();
        }

        public string[] GetSelectedProjectUniqueName()
        {
            return SelectedItems.OfType<object>().Select( i => i.ToString() ).ToArray();
        }

        public void AddProjectUniqueNames( string[] uniqueNames )
        {
            var staticItems = Items.OfType<object>().Select( i => i.ToString() ).ToList();
            var addedUniqueNames = new HashSet<string>();
            foreach ( var value in uniqueNames )
            {
                addedUniqueNames.Add(value);
                staticItems.Add( value );
            }
            // Clearing also drops the old selection, so after the loop below only the just-added
            // names are selected.
            Items.Clear();

            foreach ( var value in staticItems.OrderBy( v => v ) )
                Items.Add( value );

            for ( int i = 0; i < Items.Count; i++ )
            {
                var item = Items[ i ];
                if ( addedUniqueNames.Contains( item.ToString() ) )
                    SetSelected( i, true );
            }
        }

        public void RemoveProjectUniqueName( string[] projectsToRemove )
        {
            var projectsToRemoveHash = projectsToRemove.ToHashSet();

            // A snapshot array is enumerated because Items.Remove changes the collection during
            // the loop.
            foreach ( var item in Items.OfType<object>().Select( i => i.ToString() ).ToArray() )
            {
                if ( projectsToRemoveHash.Contains( item ) )
                    Items.Remove( item );
            }
        }
    }
}

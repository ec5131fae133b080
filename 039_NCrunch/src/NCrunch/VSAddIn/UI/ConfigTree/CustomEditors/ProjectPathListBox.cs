/*
 * Shows project paths in a sorted multi-select list, each written as its file name followed by its
 * folder in parentheses. Every getter converts that display text back into a path. Adding re-sorts
 * the whole list and selects the new entries, and removal matches paths after converting them to
 * display form.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class ProjectPathListBox : ListBox
    {
        public ProjectPathListBox()
        {
            SelectionMode = SelectionMode.MultiExtended;
        }

        public void SetProjectPaths( IEnumerable<string> projectPaths )
        {
            Items.Clear();
            // Items are sorted by their display text, so the order is by file name first and not
            // by folder.
            foreach ( var value in projectPaths.Select( simplifyProjectPath ).OrderBy( v => v ).ToArray() )
                Items.Add( value );
        }

        public string[] GetProjectPaths()
        {
            return Items.OfType<object>().Select( i => unsimplifyProjectPath( i.ToString() ) ).ToArray();
        }

        public string[] GetSelectedProjectPaths()
        {
            return SelectedItems.OfType<object>().Select( i => unsimplifyProjectPath( i.ToString() ) ).ToArray();
        }

        public void AddProjectPaths( string[] projectPaths )
        {
            // Existing entries are collected before Items.Clear, which also drops the previous
            // selection, so only the added entries end up selected.
            var staticItems = Items.OfType<object>().Select( i => i.ToString() ).ToList();
            var addedProjectPaths = new HashSet<string>();
            foreach ( var item in projectPaths )
            {
                var value = simplifyProjectPath( item );
                addedProjectPaths.Add( value );
                staticItems.Add( value );
            }
            Items.Clear();

            foreach ( var value in staticItems.OrderBy( v => v ) )
                Items.Add( value );

            // Selection is applied after sorting because the new entries' indexes are known only
            // once the list is rebuilt.
            for ( int i = 0; i < Items.Count; i++ )
            {
                var item = Items[ i ];
                if ( addedProjectPaths.Contains( item.ToString() ) )
                    SetSelected( i, true );
            }
        }

        public void RemoveProjectPaths( string[] projectPathsToRemove )
        {
            var projectsToRemoveHash = projectPathsToRemove
                .Select( simplifyProjectPath ).ToHashSet();

            // Item texts are copied to an array first, since Items is modified inside the loop.
            foreach ( var item in Items.OfType<object>().Select( i => i.ToString() ).ToArray() )
            {
                if ( projectsToRemoveHash.Contains( item ) )
                    Items.Remove( item );
            }
        }

        /// <summary>
        /// For example, Lib\Core.csproj becomes "Core.csproj (in Lib)", while a bare Core.csproj
        /// with no folder part stays as it is.
        /// </summary>
        private string simplifyProjectPath( string collapsedProjectPath )
        {
            var fileName = Path.GetFileName( collapsedProjectPath );
            var relativeFolder = Path.GetDirectoryName( collapsedProjectPath );

            if ( relativeFolder.IsEmptyOrNull() )
                return fileName;

            return fileName + " (in " + relativeFolder + ")";
        }

        private string unsimplifyProjectPath( string expandedProjectPath )
        {
            if ( !expandedProjectPath.EndsWith( ")" ) )
                return expandedProjectPath;

            var splitterLength = " (in ".Length;
            var splitterIndex = expandedProjectPath.IndexOf( " (in " );

            var fileName = expandedProjectPath.Substring( 0, splitterIndex );
            // Tracing "Core.csproj (in Lib)": the length is 20 and splitterIndex is 11, so the
            // folder starts at 16 and runs 20 - 11 - 6 = 3 characters, giving "Lib" without the
            // closing parenthesis.
            var relativeFolder = expandedProjectPath.Substring( splitterIndex + splitterLength, expandedProjectPath.Length - splitterIndex - ( splitterLength + 1 ) );

            return Path.Combine( relativeFolder, fileName );
        }
    }
}

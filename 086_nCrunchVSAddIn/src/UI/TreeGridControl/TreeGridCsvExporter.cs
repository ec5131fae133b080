/*
 * Turns a tree of grid rows into CSV text: a header of visible column titles, then one line per
 * row in depth-first order, with children right after their parent and every row included whether
 * expanded or not. The first column holds the row's path of first-column values from its topmost
 * ancestor, joined by backslashes. The other columns hold the row's own values. Empty input or no
 * visible columns yields an empty string.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
	public static class TreeGridCsvExporter
	{
		public static string ExportTreeListContentToCsv( TreeGrid tree, IList<nCrunch.Client.UI.TreeGridControl.TreeGridRow> rootRows )
		{
			if ( rootRows.Count == 0 )
				return string.Empty;

			var builder = new StringBuilder();

			var columns = tree.Columns.Where( column => column.IsVisible ).ToList();

			if ( columns.Count == 0 )
				return string.Empty;

			// Depth counts levels, with a leaf counting as 1; e.g. a root with a child that has
			// its own child gives 3. This value bounds the path loop below.
			var maxDepth = rootRows.Max( row => GetDepth( row ) );
			WriteHeader( builder, columns );

			foreach ( var rootItem in rootRows )
				WriteTreeListChildContent( rootItem, builder, maxDepth, columns );

			return builder.ToString();
		}

		private static void WriteHeader( StringBuilder builder, List<TreeGridColumn> treeColumns )
		{
			for ( int i = 0; i < treeColumns.Count; i++ )
				WriteStringToCsv( builder, treeColumns[ i ].Title, i == 0 );
			builder.AppendLine();
		}

		private static void WriteTreeListChildContent( nCrunch.Client.UI.TreeGridControl.TreeGridRow rootItem, StringBuilder builder, int maxDepth, IList<TreeGridColumn> treeColumns )
		{
			// The path runs from the topmost ancestor down to this row.
			var path = GetItemPath( rootItem );

			for ( var x = 0; x < treeColumns.Count; x++ )
			{
				var column = treeColumns[ x ];
				if ( x == 0 )
				{
					var fullPath = new StringBuilder();

					// Example: a path of rows A then B, whose values are "A" and "B", gives A\B; a
					// root alone gives just its own value.
					for ( var i = 0; i < maxDepth; i++ )
					{
						if ( i < path.Count )
						{
							if ( i > 0 )
								fullPath.Append( '\\' );

							fullPath.Append( column.GetValue( path[ i ] ) );
						}
					}

					WriteStringToCsv( builder, fullPath.ToString(), true );
				}
				else
				{
					WriteStringToCsv( builder, column.GetValue( rootItem ).ToString(), false );
				}
			}

			builder.AppendLine();

			foreach ( var child in rootItem.ChildRows )
				WriteTreeListChildContent( child, builder, maxDepth, treeColumns );
		}

		private static void WriteStringToCsv( StringBuilder builder, string text, bool firstInLine )
		{
			if ( text == null )
				text = string.Empty;

			// Quotes are doubled and every field is wrapped in quotes, so a"b becomes "a""b" and a
			// comma inside the text stays within one field.
			text = text.Replace( "\"", "\"\"" );

			if ( !firstInLine )
				builder.Append( ',' );
			builder.Append( "\"" + text + "\"" );
		}

		private static IList<nCrunch.Client.UI.TreeGridControl.TreeGridRow> GetItemPath( nCrunch.Client.UI.TreeGridControl.TreeGridRow rootItem )
		{
			var path = new List<nCrunch.Client.UI.TreeGridControl.TreeGridRow>();

			while ( rootItem != null )
			{
				path.Add( rootItem );
				rootItem = rootItem.Parent;
			}
			// The list is built from the row upward, so reversing it puts the topmost ancestor
			// first.
			path.Reverse();

			return path;
		}

		private static int GetDepth( nCrunch.Client.UI.TreeGridControl.TreeGridRow row )
		{
			return row.ChildRows.Count == 0 ? 1 : row.ChildRows.Max( GetDepth ) + 1;
		}
	}
}

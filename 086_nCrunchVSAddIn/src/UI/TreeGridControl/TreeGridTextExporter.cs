/*
 * Produces plain text of a tree grid as it is shown: rows are flattened depth-first, and rows
 * hidden under a collapsed ancestor are dropped. Each visible column becomes an ExportableColumn
 * that writes its header and each row's value. The header comes first, and every line ends with
 * "\r\n".
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.TreeGridControl;
using System.Text;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
	public static class TreeGridTextExporter
	{
		public static string ExportTreeListContentToText( TreeGrid tree, IList<nCrunch.Client.UI.TreeGridControl.TreeGridRow> rootRows )
		{
			if ( rootRows.Count == 0 )
				return string.Empty;

			var builder = new StringBuilder();


			// Keeps roots plus rows whose ancestors are all expanded.
			var rows = TakeExpandedTree( rootRows );
			var maxDepth = MaxDepth( rows );
			// The kept rows and their largest Day value are handed to each column as it is built.
			var columns = GetExportableColumns( tree.Columns, rows, maxDepth );

			WriteHeader( columns, builder );

			foreach ( var row in rows )
			{
				foreach ( var columnInfo in columns )
					columnInfo.WriteNodeValue( builder, row );

				builder.Append( "\r\n" );
			}

			return builder.ToString();
		}

		private static void WriteHeader( IList<ExportableColumn> columns, StringBuilder builder )
		{
			foreach ( var column in columns )
				column.WriteHeader( builder );

			builder.Append( "\r\n" );
		}

		private static IList<ExportableColumn> GetExportableColumns( IEnumerable<TreeGridColumn> allColumns, IList<nCrunch.Client.UI.TreeGridControl.TreeGridRow> rows, int maxDepth )
		{
			var columns = new List<ExportableColumn>();
			// Only the first visible column is built with makeFirst true.
			var makeFirst = true;
			foreach ( var column in allColumns.Where( column => column.IsVisible ) )
			{
				columns.Add( new ExportableColumn( column, rows, maxDepth, makeFirst ) );
				makeFirst = false;
			}
			return columns;
		}

		private static IList<nCrunch.Client.UI.TreeGridControl.TreeGridRow> TakeExpandedTree( IList<nCrunch.Client.UI.TreeGridControl.TreeGridRow> topLevelRows )
		{
			return TakeEntireTree( topLevelRows ).Where( IsRowExpanded ).ToList();
		}

		private static bool IsRowExpanded( nCrunch.Client.UI.TreeGridControl.TreeGridRow x )
		{
			// Recurses up the parents: a row is kept when it has no parent, or when its parent is
			// expanded and is kept itself. E.g. a grandchild whose parent is expanded but whose
			// grandparent is collapsed is dropped.
			return x.Parent == null || (x.Parent.IsExpanded && IsRowExpanded( x.Parent ));
		}

		/// <summary>
		/// Pre-order: each row comes before its children, so the exported lines keep the tree's
		/// order.
		/// </summary>
		private static IList<nCrunch.Client.UI.TreeGridControl.TreeGridRow> TakeEntireTree( IEnumerable<nCrunch.Client.UI.TreeGridControl.TreeGridRow> topLevelRows )
		{
			var rows = new List<nCrunch.Client.UI.TreeGridControl.TreeGridRow>();

			foreach ( var row in topLevelRows )
			{
				rows.Add( row );

				if ( row.ChildRows.Count > 0 )
					rows.AddRange( TakeEntireTree( row.ChildRows ) );
			}

			return rows;
		}

		private static int MaxDepth( IList<nCrunch.Client.UI.TreeGridControl.TreeGridRow> rows ) {
			// Returns the largest Day value among the kept rows.
			return rows.Max( row => row.Day );
		}
	}
}

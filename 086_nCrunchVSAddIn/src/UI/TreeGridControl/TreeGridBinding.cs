/*
 * Builds, by reflection, an ordered list of grid columns for a bound type. Properties carrying a
 * primary tree-grid attribute are sorted by its sort order, and each one that also has tree-grid
 * attributes becomes a column. That column's visibility, title, width, editor and renderer
 * sources, time-span flag and format string all come from those attributes. The constructor does
 * this at once, so Columns is filled as soon as an instance exists. A held binding can be compared
 * with a fresh one built from the same type, and a list of sort directives can be copied onto
 * matching columns.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
	[Serializable]
	public class TreeGridBinding
	{
		private readonly Type _boundType;

		private IList<TreeGridColumn> _columns;

		public TreeGridBinding( Type boundType )
		{
			_boundType = boundType;

			EstablishColumns();
		}

		/// <summary>
		/// Checking compatibility of cached columns in BrokeredObject with current model of information.
		/// Column might turn out to be not valid, if class has gone obsolete, between BrokeredObject is cached
		/// by Visual Studio, and loaded back into memory. As an example - brokered MetricsRow structure.
		/// </summary>
		public bool VerifyIfInSyncWithCurrentModel()
		{
			// A second binding built from the same type holds the columns as the type defines them
			// now, to compare against the columns held here.
			var currentBinding = new TreeGridBinding( _boundType );
			if ( currentBinding.Columns.Count != Columns.Count )
				return false;
			// Each held column must be a valid clone of some fresh column; any held column with no
			// match among the fresh ones makes the result false.
			return _columns.All( column => currentBinding.Columns.Any( candidateColumn => candidateColumn.IsValidClone( column ) ) );
		}

		private void EstablishColumns()
		{
			_columns = new List<TreeGridColumn>();

			// Only properties with a primary tree-grid attribute come back from here, already
			// sorted, so column order follows that attribute's sort order and not reflection
			// order.
			var boundProperties = GetBoundPropertiesInColumnOrder( _boundType.GetProperties() );
			foreach ( var propertyInfo in boundProperties )
			{
				var attributes = propertyInfo.GetCustomAttributes( typeof ( TreeGridAttribute ), true );

				if ( attributes.Length > 0 )
				{
					var column = new TreeGridColumn( propertyInfo );

					column.IsVisible = !attributes.OfType<InvisibleByDefaultAttribute>().Any();

					column.IsUsedForFormatting = attributes.OfType<UsedForFormattingAttribute>().Any();

					column.IsCheckbox = attributes.OfType<DisplayAsCheckboxAttribute>().Any();

					column.Title = GetRealTitle( propertyInfo.Name, attributes );

					// Single throws unless exactly one primary attribute is among the attributes,
					// so each column property needs exactly one.
					column.RelativeWidth = attributes.OfType<PrimaryTreeGridAttribute>().Single().RelativeWidth;

					var editableTypeAttribute = attributes.OfType<EditableUsingTypeFromAttribute>().SingleOrDefault();
					if ( editableTypeAttribute != null )
						column.EditorTypeSourceProperty = _boundType.GetProperty( editableTypeAttribute.PropertySpecifyingEditType );

					var renderedTypeAttribute = attributes.OfType<RenderedUsingTypeFromAttribute>().SingleOrDefault();
					if ( renderedTypeAttribute != null )
						column.RendererTypeSourceProperty = _boundType.GetProperty( renderedTypeAttribute.PropertySpecifyingRenderType );

					if ( attributes.OfType<DisplayAsRelativeTimeSpan>().SingleOrDefault() != null )
					{
						column.IsRelativeTimeSpan = true;
						// A relative time span column is also marked to render for the
						// RelativeTimeSpan type.
						column.ValueTypeToRenderFor = typeof (RelativeTimeSpan);
					}

					var displayAsAttribute = attributes.OfType<DisplayAsStringAttribute>().SingleOrDefault();
					if ( displayAsAttribute != null )
						column.FormatString = displayAsAttribute.Format;

					_columns.Add( column );
				}
			}
		}

		private IList<PropertyInfo> GetBoundPropertiesInColumnOrder( IList<PropertyInfo> boundProperties )
		{
			// Keyed by property, so each property gets one entry; properties without the primary
			// attribute are never added and drop out of the result.
			var orderBy = new Dictionary<PropertyInfo, int>( boundProperties.Count );

			foreach ( var propertyInfo in boundProperties )
			{
				var primaryTreeGridAttribute = (PrimaryTreeGridAttribute) propertyInfo.GetCustomAttributes( typeof ( PrimaryTreeGridAttribute ), true ).SingleOrDefault();
				if ( primaryTreeGridAttribute != null )
					orderBy[ propertyInfo ] = primaryTreeGridAttribute.SortOrder;
			}

			// Ascending by sort order; e.g. properties with sort orders 2, 0 and 1 come back in
			// the order 0, 1, 2.
			return orderBy.Keys.OrderBy( propertyInfo => orderBy[ propertyInfo ] ).ToList();
		}

		private string GetRealTitle( string name, object[] attributes )
		{
			// The first title attribute wins; without one, the raw property name is the title.
			var titleAttribute = attributes.OfType<TitleAttribute>().FirstOrDefault();
			if ( titleAttribute != null )
				return titleAttribute.Title;
			return name;
		}

		public Type BoundType
		{
			get { return _boundType; }
		}

		public IList<TreeGridColumn> Columns
		{
			get { return _columns; }
		}

		public void ApplyDefaultSortOrder( IList<DataSortDirective> dataSortOrder )
		{
			// Each directive is matched by property against every column; a later directive for
			// the same property overwrites an earlier one, and columns with no directive keep
			// their sort order.
			foreach ( var column in dataSortOrder )
			{
				foreach ( var treeGridColumn in Columns )
				{
					if ( treeGridColumn.Property == column.Property )
						treeGridColumn.SortOrder = column.SortOrder;
				}
			}
		}
	}
}

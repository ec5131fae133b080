/*
 * Only public properties carrying PrimaryTreeGridAttribute become columns, ordered by its
 * SortOrder. Each column then takes its visibility, formatting, checkbox flag, title, width,
 * editor and renderer sources, relative time span and format string from the property's
 * TreeGridAttribute set. The columns are built once in the constructor.
 * VerifyIfInSyncWithCurrentModel rebuilds them from the type for comparison, and
 * ApplyDefaultSortOrder copies sort directions onto matching columns afterwards.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    /// <summary>
    /// Builds the grid columns from the tree grid attributes declared on the properties of a bound type.
    /// </summary>
    [Serializable]
    public class TreeGridBinding
    {
        private readonly Type _boundType;
        /// <summary>
        /// Filled only by bindToType, in sort order.
        /// </summary>
        private IList<TreeGridColumn> _columns;
        
        public TreeGridBinding(Type boundType)
        {
            _boundType = boundType;
            bindToType();
        }

        public bool VerifyIfInSyncWithCurrentModel()
        {
            // Compares a fresh binding of the same type by column count and titles only, ignoring
            // order and every other column setting. Titles A,B against A,C give false, while B,A
            // against A,B give true.
            var comparableBinding = new TreeGridBinding(_boundType);
            if (comparableBinding.Columns.Count != Columns.Count)
                return false;

            return _columns.All(column =>
            {
                return comparableBinding.Columns.Any(c => c.Title == column.Title);
            });
        }

        private void bindToType()
        {
            _columns = new List<TreeGridColumn>();

            foreach (var property in sortApplicableProperties(_boundType.GetProperties()))
            {
                // Inherited attributes count too, because GetCustomAttributes is called with
                // inherit set to true.
                var applicableAttributes = property.GetCustomAttributes(typeof (TreeGridAttribute), true);
                if (applicableAttributes.Any())
                {
                    var column = new TreeGridColumn(property);

                    column.IsVisible =
                        !applicableAttributes.OfType<InvisibleByDefaultAttribute>().Any();

                    column.IsUsedForFormatting =
                        applicableAttributes.OfType<UsedForFormattingAttribute>().Any();

                    column.IsCheckbox = 
                        applicableAttributes.OfType<DisplayAsCheckboxAttribute>().Any();

                    column.Title = getColumnTitle(property.Name, applicableAttributes);

                    // Single throws unless exactly one PrimaryTreeGridAttribute appears among the
                    // attributes found above.
                    column.RelativeWidth =
                        applicableAttributes.OfType<PrimaryTreeGridAttribute>().Single().RelativeWidth;

                    var editableAttribute =
                        applicableAttributes.OfType<EditableUsingTypeFromAttribute>().SingleOrDefault();

                    // The property is looked up by name on the bound type, and GetProperty yields
                    // null if no public property has that name.
                    if (editableAttribute != null)
                        column.EditorTypeSourceProperty = _boundType.GetProperty(editableAttribute.PropertySpecifyingEditType);

                    var renderedUsingTypeFromAttribute =
                        applicableAttributes.OfType<RenderedUsingTypeFromAttribute>().SingleOrDefault();

                    if (renderedUsingTypeFromAttribute != null)
                        column.RendererTypeSourceProperty = _boundType.GetProperty(renderedUsingTypeFromAttribute.PropertySpecifyingRenderType);

                    // Relative time spans are rendered as RelativeTimeSpan values rather than as
                    // the property's own type.
                    if (applicableAttributes.OfType<DisplayAsRelativeTimeSpan>().SingleOrDefault() != null)
                    {
                        column.IsRelativeTimeSpan = true;
                        column.ValueTypeToRenderFor = typeof (RelativeTimeSpan);
                    }

                    var asStringAttribute =
                        applicableAttributes.OfType<DisplayAsStringAttribute>().SingleOrDefault();

                    if (asStringAttribute != null)
                        column.FormatString = asStringAttribute.Format;

                    _columns.Add(column);
                }
            }
        }

        /// <summary>
        /// Drops every property lacking PrimaryTreeGridAttribute and returns the rest in ascending
        /// SortOrder. For example, orders 2, 0, 1 give the second property, then the third, then
        /// the first.
        /// </summary>
        private IList<PropertyInfo> sortApplicableProperties(IList<PropertyInfo> propertiesToSort)
        {
            var sortIndexByProperty = new Dictionary<PropertyInfo, int>(propertiesToSort.Count);

            foreach (var property in propertiesToSort)
            {
                var applicableAttribute =
                    (PrimaryTreeGridAttribute)property.GetCustomAttributes(typeof (PrimaryTreeGridAttribute), true).SingleOrDefault();

                if (applicableAttribute != null)
                    sortIndexByProperty[property] = applicableAttribute.SortOrder;
            }

            return sortIndexByProperty.Keys.OrderBy(k => sortIndexByProperty[k]).ToList();
        }

        private string getColumnTitle(string name, object[] applicableAttributes)
        {
            // The first TitleAttribute wins. Without one, the property name is the title.
            var titleAttribute = applicableAttributes.OfType<TitleAttribute>().FirstOrDefault();
            if (titleAttribute != null)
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

        public void ApplyDefaultSortOrder(IList<DataSortDirective> dataSortOrder)
        {
            // Each directive sets every column bound to the same property. A later directive for
            // that property overwrites an earlier one, and columns with no directive keep their
            // SortOrder.
            foreach (var sortDirective in dataSortOrder)
            {
                foreach (var column in Columns)
                {
                    if (column.Property == sortDirective.Property)
                        column.SortOrder = sortDirective.SortOrder;
                }
            }
        }
    }
}

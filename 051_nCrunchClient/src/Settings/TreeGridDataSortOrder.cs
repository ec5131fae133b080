/*
 * Holds a tree grid's sort order as a list of column names with sort directions, stored as XML and
 * turned into live directives for a row type. GetDataSortDirectives resolves each name against the
 * row type's public properties by reflection, so a saved name with no matching property is skipped
 * rather than failing. FromXml and ToXml share the Sort, Name and Order element names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.Settings
{
    public class TreeGridDataSortOrder
    {
        public TreeGridDataSortOrder(IList<LayoutSortDirective> dataSortOrder)
        {
            DataSortOrder = dataSortOrder;
        }

        public IList<LayoutSortDirective> DataSortOrder { get; private set; }

        public IList<DataSortDirective> GetDataSortDirectives(Type rowType)
        {
            // Order is kept and names with no matching property are dropped. For example, [Name
            // Ascending, Gone Descending] on a type with only a Name property gives one directive.
            return DataSortOrder.Select(d => createDataSortDirective(rowType, d)).Where(s => s != null).ToList();
        }

        private static DataSortDirective createDataSortDirective(Type rowType, LayoutSortDirective d)
        {
            // Matching is an exact, case-sensitive comparison on the property name, and the first
            // match is used.
            var columnProperty = rowType.GetProperties().FirstOrDefault(p => p.Name == d.Name);
            if (columnProperty == null)
                return null;
            return new DataSortDirective(columnProperty, d.SortOrder);
        }

        public static TreeGridDataSortOrder FromXml(XElement xml)
        {
            var columns = new List<LayoutSortDirective>();

            foreach (var element in xml.Elements("Sort"))
            {
                // Enum.Parse takes the names ToXml writes (None, Ascending, Descending) and throws
                // on anything it cannot parse. A missing Name or Order element also throws.
                columns.Add(new LayoutSortDirective() {Name = element.Element("Name").Value, SortOrder = (SortOrder)(Enum.Parse(typeof(SortOrder), element.Element("Order").Value))});
            }

            return new TreeGridDataSortOrder(columns);
        }

        public void ToXml(XElement xml)
        {
            foreach (var column in DataSortOrder)
                xml.Add(new XElement("Sort", new XElement("Name", column.Name), new XElement("Order", column.SortOrder.ToString())));
        }

        protected bool Equals(TreeGridDataSortOrder other)
        {
            // Comparison is by position, so the same directives in a different order are unequal.
            if (DataSortOrder.Count != other.DataSortOrder.Count)
                return false;

            for (var i = 0; i < DataSortOrder.Count; i++)
            {
                if (!DataSortOrder[i].Equals(other.DataSortOrder[i]))
                    return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((TreeGridDataSortOrder) obj);
        }
    }

    public class LayoutSortDirective
    {
        public string Name { get; set; }
        public SortOrder SortOrder { get; set; }

        protected bool Equals(LayoutSortDirective other)
        {
            return Name == other.Name && SortOrder == other.SortOrder;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((LayoutSortDirective) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply wrap on overflow. For example, a null name with
                // Descending (2) hashes to 0 ^ 2 = 2.
                return ((Name != null ? Name.GetHashCode() : 0) * 397) ^ (int)SortOrder;
            }
        }
    }
}

/*
 * Holds a tree grid's column layout as an ordered list of column names with integer relative
 * widths, read from and written to Column child elements. LayoutColumn gives each column value
 * equality on name and width, which the layout's own equality builds on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.Client.Settings
{
    public class TreeGridLayoutData
    {
        public TreeGridLayoutData(IList<LayoutColumn> columns)
        {
            Columns = columns;
        }

        public IList<LayoutColumn> Columns { get; private set; }

        public static TreeGridLayoutData FromXml(XElement xml)
        {
            var columns = new List<LayoutColumn>();

            // Each Column needs Name and Width children; a missing child or a non-integer width
            // makes loading throw.
            foreach (var element in xml.Elements("Column"))
                columns.Add(new LayoutColumn()
                                {
                                    Name = element.Element("Name").Value,
                                    RelativeWidth = int.Parse(element.Element("Width").Value)
                                });

            return new TreeGridLayoutData(columns);
        }

        public void ToXml(XElement xml)
        {
            foreach (var column in Columns)
            {
                // Appends to the given element without clearing it, so any Column elements already
                // there are kept and FromXml would read them back too.
                xml.Add(new XElement("Column",
                    new XElement("Name", column.Name),
                    new XElement("Width", column.RelativeWidth)));
            }
        }

        protected bool Equals(TreeGridLayoutData other)
        {
            // SequenceEqual calls LayoutColumn.Equals on each pair in turn, so column order
            // matters: the same columns reordered compare unequal.
            return Columns.SequenceEqual(other.Columns);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((TreeGridLayoutData) obj);
        }
    }

    public class LayoutColumn
    {
        public string Name { get; set; }
        public int RelativeWidth { get; set; }

        protected bool Equals(LayoutColumn other)
        {
            return Name == other.Name && RelativeWidth == other.RelativeWidth;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((LayoutColumn) obj);
        }
    }
}

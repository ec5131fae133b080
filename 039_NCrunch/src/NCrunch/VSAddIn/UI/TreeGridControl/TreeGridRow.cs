/*
 * Models one node of a tree grid: its id, display flags, image indexes, and links to its parent
 * and child rows. Equality and hashing go by the id, so separate instances with the same id count
 * as the same row in collections and comparisons. Static helpers sort and filter whole subtrees
 * level by level. Setting ChildRows or calling AddChild points each child's Parent back at its
 * owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public class TreeGridRow
    {
        private List<TreeGridRow> childRows;
        /// <summary>
        /// Computed once from the constructor's id; Equals and GetHashCode use this cached value,
        /// so assigning Id later does not change it.
        /// </summary>
        private readonly Int32 hashCode;
        /// <summary>
        /// Volatile stops the compiler and runtime from caching or reordering reads and writes of
        /// this field across threads.
        /// </summary>
        public volatile Boolean IsExpanded;
        private Boolean isSelected;
        private Int32 primaryImageIndex;
        private Int32 secondaryImageIndex;
        private Boolean canClickSecondaryImage;
        private TreeGridRow parent;
        private String id;

        public TreeGridRow(String id)
        {
            childRows = new List<TreeGridRow>();
            hashCode = id.GetHashCode();
            Id = id;
        }

        /// <summary>
        /// Returns new lists at every level rather than sorting in place. Assigning the sorted
        /// children through ChildRows also resets their Parent to the row.
        /// </summary>
        public static List<TreeGridRow> SortRows(List<TreeGridRow> rows, IList<DataSortDirective> sortDirectives)
        {
            List<TreeGridRow> sortedRows = DataSortDirective.OrderByMany(rows, sortDirectives).ToList();

            Int32 index = 0;
            while (index < sortedRows.Count)
            {
                TreeGridRow row = sortedRows[index];
                row.ChildRows = SortRows(row.ChildRows, sortDirectives);

                index++;
            }

            return sortedRows;
        }

        /// <summary>
        /// Removes matching rows at each level before recursing, so descendants of a removed row
        /// are never visited; only the children of rows that stay are filtered.
        /// </summary>
        public static void RemoveRows<T>(List<TreeGridRow> rows, Predicate<TreeGridRow> conditionOfRemoval) where T : TreeGridRow
        {
            rows.RemoveAll(conditionOfRemoval);
            for (Int32 i = 0; i < rows.Count; i++)
            {
                RemoveRows<T>(rows[i].ChildRows, conditionOfRemoval);
            }
        }

        public override Int32 GetHashCode()
        {
            return hashCode;
        }

        /// <summary>
        /// Static object.Equals returns true for two nulls and false if only one is null, and
        /// otherwise calls the Equals override.
        /// </summary>
        public static Boolean operator ==(TreeGridRow left, TreeGridRow right)
        {
            return Equals(left, right);
        }

        public static Boolean operator !=(TreeGridRow left, TreeGridRow right)
        {
            return !Equals(left, right);
        }

        public override Boolean Equals(Object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            TreeGridRow other = obj as TreeGridRow;
            if (other == null)
            {
                return false;
            }

            // A hash mismatch rules out equal ids cheaply before the string comparison.
            if (hashCode != other.hashCode)
            {
                return false;
            }

            return other.Id == Id;
        }

        public Boolean IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
            }
        }

        public virtual Int32 PrimaryImageIndex
        {
            get
            {
                return primaryImageIndex;
            }
            set
            {
                primaryImageIndex = value;
            }
        }

        public virtual Int32 SecondaryImageIndex
        {
            get
            {
                return secondaryImageIndex;
            }
            set
            {
                secondaryImageIndex = value;
            }
        }

        public Boolean CanClickSecondaryImage
        {
            get
            {
                return canClickSecondaryImage;
            }
            set
            {
                canClickSecondaryImage = value;
            }
        }

        /// <summary>
        /// Counts ancestors by walking Parent recursively: a root is 0, its child 1, and so on.
        /// GetNestLevel computes the same number.
        /// </summary>
        public Int32 Depth
        {
            get
            {
                if (Parent == null)
                {
                    return 0;
                }

                return Parent.Depth + 1;
            }
        }

        public List<TreeGridRow> ChildRows
        {
            get
            {
                return childRows;
            }
            // Each child's Parent is set before the list is stored; the given list itself is kept,
            // not copied.
            set
            {
                foreach (TreeGridRow child in value)
                {
                    child.Parent = this;
                }

                childRows = value;
            }
        }

        public void AddChild(TreeGridRow row)
        {
            row.Parent = this;
            childRows.Add(row);
        }

        public TreeGridRow Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }

        /// <summary>
        /// Lists ancestors from the root down, excluding this row: for C under B under A, the
        /// result is A, B.
        /// </summary>
        public IList<TreeGridRow> GetParentage()
        {
            List<TreeGridRow> parentage = new List<TreeGridRow>();

            TreeGridRow current = Parent;
            while (current != null)
            {
                parentage.Add(current);
                current = current.Parent;
            }

            parentage.Reverse();

            return parentage;
        }

        public Int32 GetNestLevel()
        {
            if (Parent == null)
            {
                return 0;
            }

            return Parent.GetNestLevel() + 1;
        }

        public virtual String Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        /// <summary>
        /// Compares id, expansion, both image indexes and whether the secondary image is clickable;
        /// selection, parent and children are ignored.
        /// </summary>
        public Boolean HasSameBasicDataAs(TreeGridRow other)
        {
            if (Id != other.Id)
            {
                return false;
            }

            if (IsExpanded != other.IsExpanded)
            {
                return false;
            }

            if (PrimaryImageIndex == other.PrimaryImageIndex && SecondaryImageIndex == other.SecondaryImageIndex)
            {
                return CanClickSecondaryImage == other.CanClickSecondaryImage;
            }

            return false;
        }
    }
}

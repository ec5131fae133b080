/*
 * A node of a tree grid that carries display state (selection, expansion, images, annotation), its
 * child list and a link to its parent. Two rows are equal when their Ids match. The hash of the Id
 * is cached in _idHashCode; that field is not serialized, so deserializing code must recompute it.
 * The parent reference and ParentId are kept in step by both the Parent setter and the ChildRows
 * setter. Only _parentId survives serialization, which is how a deserialized row still knows where
 * it belongs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.UI.TreeGridControl {
    [Serializable]
    public class TreeGridRow {
        /// <summary>
        /// Builds a new ordered list for this level, then replaces each row's child list with a
        /// sorted copy, recursing all the way down. It writes _childRows directly, so the parent
        /// links are left as they are; they still hold because the children are the same rows.
        /// </summary>
        public static List<TreeGridRow> SortRows(List<TreeGridRow> rows, IList<DataSortDirective> sortDirectives)
        {
            var result = DataSortDirective.OrderByMany(rows, sortDirectives).ToList();

            for (int i = 0; i < result.Count; i++)
            {
                var row = result[i];
                row._childRows = SortRows(row._childRows, sortDirectives);
            }

            return result;
        }

        /// <summary>
        /// Orders only the top level and leaves child lists untouched.
        /// </summary>
        public static IOrderedEnumerable<TreeGridRow> NoChildSortRows(List<TreeGridRow> rows, IList<DataSortDirective> sortDirectives)
        {
            return DataSortDirective.OrderByMany(rows, sortDirectives);
        }

        /// <summary>
        /// Removes matching rows at this level first, then recurses into the surviving rows'
        /// children. Descendants of removed rows are therefore never visited.
        /// </summary>
        public static void RemoveRows<T> (List<TreeGridRow> rows, Predicate<TreeGridRow> conditionOfRemoval) where T : TreeGridRow 
        {
            rows.RemoveAll(conditionOfRemoval);
            
            for (var i = 0; i < rows.Count; i++)
            {
                RemoveRows<T>(rows[i].ChildRows, conditionOfRemoval);
            }
        }

        [NonSerialized] internal int _idHashCode;

        public TreeGridRow(string id)
        {
            // The hash is cached once so that Equals and GetHashCode avoid rehashing the Id string
            // on every call.
            _idHashCode = id.GetHashCode();
            Id = id;
        }

        public override int GetHashCode()
        {
            return _idHashCode;
        }               

        /// <summary>
        /// Uses the static object.Equals, which handles a null on either side before calling the
        /// override.
        /// </summary>
        public static bool operator == (TreeGridRow left, TreeGridRow right)
        {
            return Equals(left, right);
        }

        public static bool operator != (TreeGridRow left, TreeGridRow right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(this, obj)) {
                return true;
            }

            var treeGridRow = obj as TreeGridRow;
            if (treeGridRow == null) {
                return false;
            }

            // Differing cached hashes prove the Ids differ, which skips the string comparison.
            if (this._idHashCode != treeGridRow._idHashCode) {
                return false;
            }

            return treeGridRow.Id == this.Id;
        }

        public bool IsSelected { get; set; }

        public bool ReserveImageSpaces = true;

        /// <summary>
        /// Not serialized; after deserialization the owning code restores it through Parent or
        /// ChildRows.
        /// </summary>
        [NonSerialized] private TreeGridRow _parent;

        /// <summary>
        /// Not serialized with the row; TreeGridRowCollection writes children itself after each
        /// row.
        /// </summary>
        [NonSerialized] internal List<TreeGridRow> _childRows = new List<TreeGridRow>();

        private string _parentId;

        public volatile bool IsExpanded;

        public virtual bool UserCanEditValues => false;

        public bool CanClearEditValues = true;

        public virtual int PrimaryImageIndex { get; set; }

        public virtual string PrimaryImageToolTip { get; set; }

        public virtual int SecondaryImageIndex { get; set; }

        public string Annotation { get; set; }

        public bool CanClickSecondaryImage { get; set; }

        /// <summary>
        /// Counts the ancestors recursively. A root is 0 and a child of a root is 1.
        /// </summary>
        public int Depth => Parent == null ? 0 : Parent.Depth + 1;

        public List<TreeGridRow> ChildRows {
            get => _childRows;
            // Each incoming child is pointed at this row before the list is swapped in. Children
            // of the old list keep their old links.
            set {
                var count = value.Count;
                for (var i = 0; i < count; i++) {
                    var potentialChild = value[i];
                    potentialChild._parent = this;
                    potentialChild._parentId = Id;
                }
                _childRows = value;
            }
        }

        /// <summary>
        /// Goes through the Parent setter so that ParentId follows.
        /// </summary>
        public void AddChild(TreeGridRow row) {            
            row.Parent = this;
            _childRows.Add(row);
        }

        public TreeGridRow Parent {
            get => _parent;
            set {
                _parent = value;
                if (_parent == null) {
                    _parentId = null;
                } else {
                    _parentId = _parent.Id;
                }
            }
        }

        public string ParentId {
            get => _parentId;
            protected set => _parentId = value;
        }

        /// <summary>
        /// Returns the ancestors from the root down to the immediate parent. For C under B under A,
        /// the result is [A, B].
        /// </summary>
        public IList<TreeGridRow> GetParentage() {
            var parents = new List<TreeGridRow>();
            var currentParent = Parent;
            while (currentParent != null) {
                parents.Add(currentParent);
                currentParent = currentParent.Parent;
            }
            parents.Reverse();
            return parents;
        }

        public int GetNestLevel() {
            if (Parent == null) {
                return 0;
            }

            return Parent.GetNestLevel() + 1;
        }

        public virtual string Id { get; set; }
    }
}

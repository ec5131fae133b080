/*
 * Holds a tree of rows through three views kept in step. The first is the root list with nested
 * child lists, each sibling list kept in comparer order. The second is an id index over every row,
 * hidden or not. The third is a flat list of the visible rows: roots plus the children of expanded
 * rows, in depth-first display order. Edits need StartBuildingChangeSet or
 * StartBuildingNewCollection first, because they use the current activity's comparer and report
 * each change to it. StopBuildingChangeSet hands back the recorded set, and ApplyChangeSet replays
 * it on another collection by recorded indexes, then rebuilds the visible list.
 */
using System.Collections.Generic;
using nCrunch.Common.Containers;
using System.Linq;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.UI.TreeGridControl {
    [RequiresTypeForSerialization(typeof(TreeGridRow))]
    public class TreeGridRowCollection : ISelfSerializable {

        private List<TreeGridRow> _rootRows;

        /// <summary>
        /// Covers every row in the tree regardless of expansion. getSiblingCollection relies on it
        /// to reach a row's parent.
        /// </summary>
        private IDictionary<string, TreeGridRow> _rowsById = new Dictionary<string, TreeGridRow>();
        
        /// <summary>
        /// Null outside a build. Every edit method reads its Comparer.
        /// </summary>
        private ITrackedTreeGridCollectionActivity _currentUpdateActivity;

        /// <summary>
        /// Flat list of the visible rows in display order. The edit methods do not maintain it;
        /// ApplyChangeSet, ExpandRow and CollapseRow do.
        /// </summary>
        private List<TreeGridRow> _expandedRows;

        public TreeGridRowCollection(List<TreeGridRow> initialRootRows) {
            initialise(initialRootRows);
        }

        /// <summary>
        /// Adopts the given list itself rather than a copy, indexes every row and builds the
        /// visible list starting at position 0.
        /// </summary>
        private void initialise(List<TreeGridRow> initialRootRows)
        {
            _expandedRows = new List<TreeGridRow>();
            _rootRows = initialRootRows;
            InsertRowsWithExpansionReturningInsertCount(initialRootRows, 0);
        }

        public TreeGridRowCollection() {
            _rootRows = new List<TreeGridRow>();
            _expandedRows = new List<TreeGridRow>();
        }

        public List<TreeGridRow> RootRows => _rootRows;

        /// <summary>
        /// Starts from a fresh index, because initialise only adds entries to whatever index
        /// already exists.
        /// </summary>
        public void Deserialize(DeserializationContext context) {
            _rowsById = new Dictionary<string, TreeGridRow>();
            initialise(deserializeRows(null, context));
        }

        /// <summary>
        /// Writes each list as its count followed by every row, each row followed by its own child
        /// list. One root with two leaf children gives 1, root, 2, child, 0, child, 0.
        /// </summary>
        public void Serialize(SerializationContext context) {
            serializeRows(context, _rootRows);
        }

        private static List<TreeGridRow> deserializeRows(TreeGridRow parent, DeserializationContext context) {
            var count = context.Reader.ReadInt32();
            var result = new List<TreeGridRow>(count);
            for (var i = 0; i < count; i++) {
                var row = (TreeGridRow) context.Serializer.Deserialize(context);
                // _idHashCode is NonSerialized, so it is recomputed here before the row is
                // compared or indexed.
                row._idHashCode = row.Id.GetHashCode();
                result.Add(row);
                row.Parent = parent;
                // Children are read straight after their parent, mirroring the order serializeRows
                // wrote them.
                row.ChildRows = deserializeRows(row, context);
            }
            return result;
        }

        private void serializeRows(SerializationContext context, IList<TreeGridRow> rows) {
            context.Writer.Write(rows.Count);
            foreach (var row in rows) {
                context.Serializer.Serialize(context, row);
                serializeRows(context, row.ChildRows);
            }
        }

        public ICollection<TreeGridRow> AllRows => _rowsById.Values;

        public List<TreeGridRow> ExpandedRows => _expandedRows;

        /// <summary>
        /// Inserts the rows at indexToInsert and recurses into expanded rows. It returns how many
        /// rows it inserted so the caller can step past the whole subtree. For A (expanded,
        /// children A1 and A2) followed by B, starting at 0: A goes to 0, A1 to 1, A2 to 2, the
        /// recursion returns 2, B goes to 3 and the total is 4. It never touches the id index.
        /// </summary>
        private int ResynchroniseExpandedRows(IList<TreeGridRow> rows, int indexToInsert = 0) {
            var count = 0;
            var i = 0;
            var cachedCount = rows.Count;
            while (i < cachedCount) {
                var row = rows[i];
                _expandedRows.Insert(indexToInsert, row);
                i++;
                indexToInsert++;
                count++;
                if (row.IsExpanded) {
                    var remainingCount = ResynchroniseExpandedRows(row.ChildRows, indexToInsert);
                    count += remainingCount;
                    indexToInsert += remainingCount;
                }
            }
            return count;
        }

        /// <summary>
        /// Same walk as ResynchroniseExpandedRows, but every row is also indexed. Collapsed
        /// subtrees are indexed through indexRowsWithoutExpansion, so GetRowById finds hidden rows
        /// too.
        /// </summary>
        private int InsertRowsWithExpansionReturningInsertCount(IList<TreeGridRow> rows, int indexToInsert) {
            var count = 0;
            var index = 0;
            while (index < rows.Count) {
                var row = rows[index];
                _expandedRows.Insert(indexToInsert, row);
                _rowsById[row.Id] = row;
                index++;
                indexToInsert++;
                count++;
                if (row.IsExpanded) {
                    var remainingCount = InsertRowsWithExpansionReturningInsertCount(row.ChildRows, indexToInsert);
                    count += remainingCount;
                    indexToInsert += remainingCount;
                } else {
                    indexRowsWithoutExpansion(row.ChildRows);
                }
            }
            return count;
        }

        private void indexRowsWithoutExpansion(IList<TreeGridRow> rows)
        {
            foreach (var row in rows) {
                _rowsById[row.Id] = row;
                indexRowsWithoutExpansion(row.ChildRows);
            }
        }

        /// <summary>
        /// Inserts the row's visible descendants directly after it, or does nothing if the row
        /// itself is not visible. It reads the children's IsExpanded flags but not the row's own
        /// flag.
        /// </summary>
        public void ExpandRow(TreeGridRow row) {
            var startOfExpansion = findRowIndex(row);
            if (startOfExpansion < 0) {
                return;
            }
            ResynchroniseExpandedRows(row.ChildRows, startOfExpansion + 1);
        }

        public void CollapseRow(TreeGridRow row) {
            var startOfCollapse = findRowIndex(row);
            if (startOfCollapse < 0) {
                return;
            }
            removeChildren(row, startOfCollapse + 1);
        }

        /// <summary>
        /// Removes consecutive rows whose Parent is parentRow. After each removal it recurses at
        /// the same index, because that row's own visible children sit right behind it. The loop
        /// stops at the first row with another parent, which is where parentRow's subtree ends.
        /// </summary>
        private void removeChildren(TreeGridRow parentRow, int rowIndex) {
            while (rowIndex < _expandedRows.Count) {
                var row = _expandedRows[rowIndex];
                if (row.Parent != parentRow) {
                    break;
                }
                _expandedRows.RemoveAt(rowIndex);
                removeChildren(row, rowIndex);
            }
        }

        /// <summary>
        /// Linear scan using the Id-based != operator. Returns -1 when the row is not visible.
        /// </summary>
        private int findRowIndex(TreeGridRow row) {
            var count = 0;
            while (count < _expandedRows.Count && _expandedRows[count] != row) {
                count++;
            }
            if (count != _expandedRows.Count) {
                return count;
            }
            return -1;
        }

        public TreeGridRow GetRowById(string id) {
            return _rowsById.TryGet(id);
        }

        /// <summary>
        /// Returns the current activity and clears it, so any further edits need a new Start call.
        /// </summary>
        public TreeGridCollectionChangeSet StopBuildingChangeSet() {
            var changeSet = _currentUpdateActivity;
            _currentUpdateActivity = null;
            return (TreeGridCollectionChangeSet) changeSet;
        }

        public void StartBuildingChangeSet(IList<DataSortDirective> dataSortOrder) {
            _currentUpdateActivity = new TreeGridCollectionChangeSet(new TreeGridRowComparer(dataSortOrder));
        }
        
        public void StartBuildingNewCollection(IList<DataSortDirective> dataSortOrder) {
            _currentUpdateActivity = new TreeGridCollectionUntrackedActivity(new TreeGridRowComparer(dataSortOrder));
        }

        /// <summary>
        /// The dictionary indexer throws for an unknown id. The row's slot is found by binary
        /// search, so its sort values must still be the ones it was inserted with. Descendants are
        /// dropped from the index, and the recorded index is the row's position before removal.
        /// </summary>
        public void RemoveRow(string rowId) {
            var row = _rowsById[rowId];
            removeChildrenFromIndex(row.ChildRows);
            var siblings = getSiblingCollection(row);
            var index = findRow(siblings, row, _currentUpdateActivity.Comparer);
            siblings.RemoveAt(index);
            _rowsById.Remove(rowId);
            _currentUpdateActivity.RemoveRow(rowId, index);
        }

        private void removeChildrenFromIndex(IList<TreeGridRow> children)
        {
            foreach (var child in children) {
                _rowsById.Remove(child.Id);
                removeChildrenFromIndex(child.ChildRows);
            }
        }

        public void AddOrReplaceRow(TreeGridRow newRow) {
            // A known id goes to ReplaceRow, which requires a different instance from the one
            // already stored.
            if (_rowsById.ContainsKey(newRow.Id)) {
                ReplaceRow(newRow);
                return;
            }
            addRow(newRow);
        }

        /// <summary>
        /// If ParentId is set, the parent must already be indexed. Only the new row itself is
        /// indexed, not any children it already carries.
        /// </summary>
        private void addRow(TreeGridRow newRow) {
            var siblings = getSiblingCollection(newRow);
            var slot = siblings.FindInsertSlotInSortedList(newRow, _currentUpdateActivity.Comparer);
            siblings.Insert(slot, newRow);
            _rowsById[newRow.Id] = newRow;
            _currentUpdateActivity.AddNewRow(newRow, slot);
        }

        /// <summary>
        /// The row is taken out before updateAction runs, so the binary search can still find it by
        /// its old values. It is then reinserted according to its new values. Both slots are
        /// recorded, with the destination measured after removal. For [A,B,C] where A comes to sort
        /// after C: source 0, removal leaves [B,C], destination 2, result [B,C,A].
        /// </summary>
        public void UpdateRow(TreeGridRow updatedRow, System.Action updateAction)
        {
            var siblings = getSiblingCollection(updatedRow);
            var updateSlot = findRow(siblings, updatedRow, _currentUpdateActivity.Comparer);

            siblings.RemoveAt(updateSlot);
            updateAction();

            var destinationIndex = siblings.FindInsertSlotInSortedList(updatedRow, _currentUpdateActivity.Comparer);
            siblings.Insert(destinationIndex, updatedRow);
            _currentUpdateActivity.UpdateRow(updatedRow, updateSlot, destinationIndex);
        }

        public void ReplaceRow(TreeGridRow updatedRow) {
            var existingRow = _rowsById[updatedRow.Id];

            if (ReferenceEquals(existingRow, updatedRow)) {
                throw new System.Exception("Replaced row must be a new instance.  You cannot re-use row instances when registering replacements with this collection");
            }

            // The new instance takes over the parent and children, whose links now point at it,
            // and counts as expanded if either instance was.
            updatedRow.Parent = existingRow.Parent;
            updatedRow.ChildRows = existingRow.ChildRows;
            updatedRow.IsExpanded |= existingRow.IsExpanded;
            
            var parentChildren = getSiblingCollection(existingRow);
            // The slot is looked up with existingRow, whose values still match its current
            // position.
            var updateSlot = findRow(parentChildren, existingRow, _currentUpdateActivity.Comparer);

            var index = updateSlot;
            // A row whose new values still fit between its neighbours is swapped in place, with
            // source equal to destination. Otherwise it is removed and reinserted at its sorted
            // slot.
            if (rowHasMoved(updatedRow, updateSlot, parentChildren, _currentUpdateActivity.Comparer)) {
                parentChildren.RemoveAt(updateSlot);
                index = parentChildren.FindInsertSlotInSortedList(updatedRow, _currentUpdateActivity.Comparer);
                parentChildren.Insert(index, updatedRow);
            } else {
                parentChildren[updateSlot] = updatedRow;
            }
            _rowsById[updatedRow.Id] = updatedRow;
            _currentUpdateActivity.UpdateRow(updatedRow, updateSlot, index);
        }

        /// <summary>
        /// Checks only the immediate neighbours. With siblings sorting as [10,20,30] and the row at
        /// slot 1 becoming 35, 35 &gt; 30 means it has moved; becoming 15 means it stays.
        /// </summary>
        private bool rowHasMoved(TreeGridRow updatedRow, int updateSlot, IList<TreeGridRow> siblings, TreeGridRowComparer comparer) {
            if (updateSlot > 0) {
                var upPreviousSibling = siblings[updateSlot - 1];
                if (comparer.Compare(updatedRow, upPreviousSibling) < 0) {
                    return true;
                }
            } 
            if (updateSlot < siblings.Count - 1) {
                var downPrevisousSibling = siblings[updateSlot + 1];
                if (comparer.Compare(updatedRow, downPrevisousSibling) > 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Throws when the binary search reports a negative index.
        /// </summary>
        private int findRow(IList<TreeGridRow> siblings, TreeGridRow rowToFind, TreeGridRowComparer comparer) {
            var index =  TreeGridBinarySearchHelper.FindRowInSortedList(siblings, rowToFind, comparer);
            if (index < 0) {
                throw new System.Exception("Node not found with ID " + rowToFind.Id);
            }
            return index;
        }

        /// <summary>
        /// Rows without a ParentId live in the root list. All others live in their parent's child
        /// list, and that parent must be indexed.
        /// </summary>
        private IList<TreeGridRow> getSiblingCollection(TreeGridRow row) {
            if (row.ParentId == null) {
                return _rootRows;
            }
            return _rowsById[row.ParentId].ChildRows;
        }

        /// <summary>
        /// Applies entries in recorded order; entries of any other type are skipped. The visible
        /// list is then rebuilt from scratch, because the apply methods do not maintain it.
        /// </summary>
        public void ApplyChangeSet(TreeGridCollectionChangeSet changeSet) {
            foreach (var rowChange in changeSet.Changes) {
                if (rowChange is TreeGridCollectionChangeSet.NewRowChange) {
                    applyNewRowChange((TreeGridCollectionChangeSet.NewRowChange) rowChange);
                } else if (rowChange is TreeGridCollectionChangeSet.UpdatedRowChange) {
                    applyUpdatedRowChange((TreeGridCollectionChangeSet.UpdatedRowChange) rowChange);
                } else if (rowChange is TreeGridCollectionChangeSet.RemovedRowChange) {
                    applyRemovedRowChange((TreeGridCollectionChangeSet.RemovedRowChange) rowChange);
                }
            }
            _expandedRows.Clear();
            ResynchroniseExpandedRows(_rootRows);
        }

        /// <summary>
        /// Removes by the recorded index instead of searching, so this collection must be in the
        /// same state the recorder had at that step.
        /// </summary>
        private void applyRemovedRowChange(TreeGridCollectionChangeSet.RemovedRowChange change) {
            var row = _rowsById[change.RowId];
            getSiblingCollection(row).RemoveAt(change.Index);
            _rowsById.Remove(change.RowId);
            removeChildrenFromIndex(row.ChildRows);
        }

        /// <summary>
        /// sourceRow is whatever currently sits at the recorded slot, and the incoming row inherits
        /// its parent and children. Removing before inserting matches the recorder, whose DestIndex
        /// was computed after removal.
        /// </summary>
        private void applyUpdatedRowChange(TreeGridCollectionChangeSet.UpdatedRowChange change) {
            var updatedRow = change.Row;

            var siblings = getSiblingCollection(updatedRow);
            var sourceRow = siblings[change.SourceIndex];
            if (change.SourceIndex == change.DestIndex) {
                siblings[change.SourceIndex] = updatedRow;
            } else {
                siblings.RemoveAt(change.SourceIndex);
                siblings.Insert(change.DestIndex, updatedRow);
            }

            updatedRow.Parent = sourceRow.Parent;
            updatedRow.ChildRows = sourceRow.ChildRows;
            _rowsById[updatedRow.Id] = updatedRow;
        }

        /// <summary>
        /// Root or child is decided by ParentId. A parent must already be indexed, so a child's
        /// entry has to come after its parent's entry.
        /// </summary>
        private void applyNewRowChange(TreeGridCollectionChangeSet.NewRowChange change) {
            if (change.Row.ParentId == null) {
                _rootRows.Insert(change.Index, change.Row);
            } else {
                var parent = _rowsById[change.Row.ParentId];
                change.Row.Parent = parent;
                parent.ChildRows.Insert(change.Index, change.Row);
            }
            _rowsById[change.Row.Id] = change.Row;
        }

        public ICollection<string> Keys => this._rowsById.Keys;

        public bool ContainsKey(string id) {
            return _rowsById.ContainsKey(id);
        }
    }
}

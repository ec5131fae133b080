/*
 * Records an ordered list of row edits made to a tree grid collection: additions, updates with a
 * source and a destination slot, and removals. The collection can then replay those edits
 * elsewhere. Each entry stores its position within its own sibling list at the moment it was
 * recorded, so entries only make sense when applied in the same order. The added and updated
 * change types read and write their own row and indexes through the serialization context.
 */
using System;
using System.Collections.Generic;
using System.Text;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.UI.TreeGridControl {
    [Serializable]
    public class TreeGridCollectionChangeSet : ITrackedTreeGridCollectionActivity
    {
        /// <summary>
        /// Comparer the collection uses to find sorted slots while recording. It is marked
        /// NonSerialized, so it does not travel with the serialized set.
        /// </summary>
        [NonSerialized] private readonly TreeGridRowComparer _comparer;

        public TreeGridCollectionChangeSet(TreeGridRowComparer comparer)
        {
            _comparer = comparer;
        }

        /// <summary>
        /// Entries are kept in recording order. Each index assumes every earlier entry has already
        /// been applied.
        /// </summary>
        public List<RowChange> Changes = new List<RowChange>();

        public TreeGridRowComparer Comparer => _comparer;

        public void AddNewRow(TreeGridRow row, int index)
        {
            Changes.Add(new NewRowChange(row, index));
        }

        public void UpdateRow(TreeGridRow row, int sourceIndex, int destIndex)
        {
            Changes.Add(new UpdatedRowChange(row, sourceIndex, destIndex));
        }

        public void RemoveRow(string rowId, int index)
        {
            Changes.Add(new RemovedRowChange(rowId, index));
        }

        /// <summary>
        /// Writes a header line, then one line per change using that change's ToString.
        /// </summary>
        public string GetTextDumpOfChanges() {
            var sb = new StringBuilder("---- TEXT DUMP OF CHANGE SET\r\n");

            foreach (var change in Changes) {
                sb.AppendLine(change.ToString());
            }
            return sb.ToString();
        }

        public abstract class RowChange
        {
            public abstract string Id { get; }
        }

        public class NewRowChange : RowChange, ISelfSerializable
        {
            public NewRowChange(TreeGridRow row, int index)
            {
                Row = row;
                Index = index;
            }

            /// <summary>
            /// Writes the row and then Index. Deserialize reads them back in this same order.
            /// </summary>
            public void Serialize(SerializationContext context)
            {
                context.Serializer.Serialize(context, Row);
                context.Writer.Write(Index);
            }

            public void Deserialize(DeserializationContext context)
            {
                var row = context.Serializer.Deserialize<TreeGridRow>(context);
                // The deserialized row always starts with an empty child list, whatever the
                // serializer produced. Assigning it through the ChildRows setter also keeps the
                // parent links consistent.
                row.ChildRows = new List<TreeGridRow>();
                Row = row;
                Index = context.Reader.ReadInt32();
            }

            public TreeGridRow Row;
            public int Index;

            public override string Id => Row.Id;

            public override string ToString()
            {
                return "New: " + Row.ToString();
            }
        }

        [Serializable]
        public class UpdatedRowChange : RowChange
        {
            public UpdatedRowChange(TreeGridRow row, int sourceIndex, int destIndex)
            {
                Row = row;
                SourceIndex = sourceIndex;
                DestIndex = destIndex;
            }

            /// <summary>
            /// Field order is Row, SourceIndex, DestIndex. Deserialize must read them in that
            /// order.
            /// </summary>
            public void Serialize(SerializationContext context)
            {
                context.Serializer.Serialize(context, Row);
                context.Writer.Write(SourceIndex);
                context.Writer.Write(DestIndex);
            }

            public static UpdatedRowChange Deserialize(DeserializationContext context)
            {
                var row = context.Serializer.Deserialize<TreeGridRow>(context);
                row.ChildRows = new List<TreeGridRow>();
                // C# evaluates arguments left to right, so the first ReadInt32 becomes SourceIndex
                // and the second becomes DestIndex, matching Serialize.
                return new UpdatedRowChange(row, context.Reader.ReadInt32(), context.Reader.ReadInt32());
            }

            public TreeGridRow Row;

            public int SourceIndex;

            public int DestIndex;

            public override string Id => Row.Id;

            public override string ToString()
            {
                return "Updated: " + Row.ToString();
            }
        }
        
        [Serializable]
        public class RemovedRowChange : RowChange
        {
            /// <summary>
            /// Only the id is kept, because removal needs the row's identity and slot, not its
            /// data.
            /// </summary>
            public RemovedRowChange(string rowId, int index)
            {
                RowId = rowId;
                Index = index;
            }

            public string RowId;

            public int Index;

            public override string Id => RowId;

            public override string ToString()
            {
                return "Removed: " + RowId;
            }
        }
    }
}

/*
 * For each code member, stores a jagged array indexed by line that holds the struct elements
 * recorded on that line. A line without data may be null or the shared empty array, and Get and
 * Serialize treat both as empty. MapLines moves line arrays to their new positions after a
 * document edit. Serialization writes each member, its line count, and then the element count and
 * elements for every line; Deserialize restores zero-count lines as the shared empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Rdi
{
    [Serializable]
    public class RdiCoverageIndex<TElementType> : ICoverageIndex, ISelfSerializable where TElementType : struct
    {
        /// <summary>
        /// Shared by every empty line; having no elements, it can never be changed through this
        /// reference.
        /// </summary>
        private readonly static TElementType[] _empty = new TElementType[0];
        private Dictionary<ModelCodeMember, TElementType[][]> _elementsByCodeMember = new Dictionary<ModelCodeMember, TElementType[][]>();

        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(_elementsByCodeMember.Count);
            foreach (var member in _elementsByCodeMember)
            {
                context.Serializer.SerializeKnownType<ModelCodeMember>(context, member.Key, true);
                context.Writer.Write(member.Value.Length);

                for (int j = 0; j < member.Value.Length; j++)
                {
                    // Null lines are written with a count of zero, so the written form has no null
                    // marker.
                    var coveredPositions = member.Value[j] ?? _empty;

                    context.Writer.Write(coveredPositions.Length);

                    for (int k = 0; k < coveredPositions.Length; k++)
                    {
                        context.Serializer.SerializeKnownType<TElementType>(context, coveredPositions[k]);
                    }
                }        
            }
        }

        public void Deserialize(DeserializationContext context)
        {
            var entries = context.Reader.ReadInt32();
            _elementsByCodeMember = new Dictionary<ModelCodeMember, TElementType[][]>(entries);

            while (entries > 0)
            {
                var member = context.Serializer.DeserializeKnownType<ModelCodeMember>(context, true);
                var lineCount = context.Reader.ReadInt32();

                var list = new TElementType[lineCount][];

                for (int j = 0; j < lineCount; j++)
                {
                    var coveredPositionsCount = context.Reader.ReadInt32();
                    // Zero-count lines come back as the shared empty array rather than null.
                    if (coveredPositionsCount == 0)
                    {
                        list[j] = _empty;
                        continue;
                    }

                    var coveredPositions = new TElementType[coveredPositionsCount];

                    for (int k = 0; k < coveredPositionsCount; k++)
                    {
                        coveredPositions[k] = context.Serializer.DeserializeKnownType<TElementType>(context);
                    }

                    list[j] = coveredPositions;
                }

                entries--;
                _elementsByCodeMember[member] = list;
            }
        }

        /// <summary>
        /// The member must already have been added through AddCodeMember or Deserialize, and
        /// lineIndex must lie inside its array, or the lookup throws. positions is enumerated more
        /// than once, so it must be repeatable.
        /// </summary>
        public void Update(ModelCodeMember codeMember, int lineIndex, IEnumerable<TElementType> positions)
        {
            var deltaCount = positions.Count();
            if (deltaCount == 0)
            {
                _elementsByCodeMember[codeMember][lineIndex] = _empty;
                return;
            }

            var existingList = _elementsByCodeMember[codeMember][lineIndex] ?? _empty;

            if (existingList.Length == deltaCount)
            {
                var index = 0;
                foreach (var coveredPosition in positions)
                {
                    existingList[index] = coveredPosition;
                    index++;
                }
            }

            // Stores a new array that replaces whatever the line held before.
            _elementsByCodeMember[codeMember][lineIndex] = positions.ToArray();
        }

        /// <summary>
        /// Lenient lookup: an unknown member, or a line past the end of its array, gives an empty
        /// result instead of throwing.
        /// </summary>
        public IEnumerable<TElementType> Get(ModelCodeMember codeMember, int lineIndex)
        {
            TElementType[][] lines = null;
            if (!_elementsByCodeMember.TryGetValue(codeMember, out lines))
            {
                return _empty;
            }

            if (lineIndex >= lines.Length)
            {
                return _empty;
            }

            return lines[lineIndex] ?? _empty;
        }

        public void MapLines(ModelCodeMember member, DocumentLineMap lineMap)
        {
            var coverage = _elementsByCodeMember.TryGet(member);
            if (coverage == null)
            {
                return;
            }

            var updatedCoverage = new TElementType[lineMap.ToSize][];

            for (var originalLine = 0; originalLine < coverage.Length; originalLine++)
            {
                var updatedLine = lineMap.GetUpdatedLineForLine(originalLine);
                if (updatedLine >= 0)
                {
                    updatedCoverage[updatedLine] = coverage[originalLine];
                }
            }

            _elementsByCodeMember[member] = updatedCoverage;
        }

        /// <summary>
        /// Replaces any existing data for the member with numberOfLines empty (null) lines.
        /// </summary>
        public void AddCodeMember(ModelCodeMember member, int numberOfLines)
        {
            _elementsByCodeMember[member] = new TElementType[numberOfLines][];
        }

        public void RemoveCodeMember(ModelCodeMember codeMember)
        {
            _elementsByCodeMember.Remove(codeMember);
        }

        /// <summary>
        /// Single-line inserts and removals are no-ops in this index; line positions change only
        /// through MapLines.
        /// </summary>
        public void AddLineToCodeMember(ModelCodeMember member, int lineIndex)
        {
        }

        public void RemoveLineFromCodeMember(ModelCodeMember member, int lineIndex)
        {
        }

        public void RemoveTest(ModelTest test)
        {
        }
    }
}

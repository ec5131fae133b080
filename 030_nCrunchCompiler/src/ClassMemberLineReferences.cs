/*
 * Stores, for each class member, the line it starts on and the component member it belongs to, and
 * writes and reads that map in a custom binary layout. Serialize writes the entry count, then for
 * each entry the identifier, the line number and the component member id, and Deserialize reads
 * them back in the same order. GetClassMemberStartLinesForComponentMember answers the reverse
 * question: it groups the entries by component member id and lists each group's class members by
 * start line, building that index once on first use. LineReferencingClassMemberIdentifier pairs a
 * member with its 1-based start line and can also give it as a 0-based index.
 */
using System;
using nCrunch.Common.Serialization;
using nCrunch.Reflection;
using nCrunch.TestExecution;
using System.Linq;
using System.Collections.Generic;
using nCrunch.Common.Containers;

namespace nCrunch.Compiler
{
    [Serializable]
    [RequiresTypeForSerialization(typeof(ClassMemberIdentifier))]
    [RequiresTypeForSerialization(typeof(MemberId))]
    public class ClassMemberLineReferences : ISelfSerializable
    {
        /// <summary>
        /// The constructor stores the caller's dictionary itself, so changes made through either
        /// reference are seen by both.
        /// </summary>
        private readonly Dictionary<ClassMemberIdentifier, MemberLineReference> _lineReferencesByClassMemberName;
        
        //Do not serialize this - its a cache!
        private ListDictionary<MemberId, LineReferencingClassMemberIdentifier> _lineReferencingClassMembers;

        public ClassMemberLineReferences(Dictionary<ClassMemberIdentifier, MemberLineReference> lineReferencesByClassMemberName)
        {
            _lineReferencesByClassMemberName = lineReferencesByClassMemberName;
        }

        #region Implementation of ISelfSerializable

        public static ClassMemberLineReferences Deserialize(DeserializationContext context)
        {
            // The read order must mirror Serialize exactly, because the stream carries no field
            // markers. Dictionary.Add throws if the stream holds the same identifier twice.
            int count = context.Reader.ReadInt32();
            Dictionary<ClassMemberIdentifier, MemberLineReference> lines = new Dictionary<ClassMemberIdentifier, MemberLineReference>(count);

            while (count-- > 0)
            {
                ClassMemberIdentifier identifier = (ClassMemberIdentifier)context.Serializer.Deserialize(context, typeof(ClassMemberIdentifier), true);
                MemberLineReference reference = new MemberLineReference
                                                    {
                                                        LineNumber = context.Reader.ReadInt32(),
                                                        SnapshotComponentMemberId = (MemberId)context.Serializer.Deserialize(context, typeof(MemberId), false)
                                                    };
                lines.Add(identifier, reference);
            }

            return new ClassMemberLineReferences(lines);
        }

        public void Serialize(SerializationContext context)
        {
            // The count goes first so that Deserialize knows how many identifier, line number and
            // member id triples follow.
            context.Writer.Write(_lineReferencesByClassMemberName.Count);
            foreach (var pair in _lineReferencesByClassMemberName)
            {
                context.Serializer.Serialize(context, pair.Key, typeof(ClassMemberIdentifier), true);
                context.Writer.Write(pair.Value.LineNumber);
                context.Serializer.Serialize(context, pair.Value.SnapshotComponentMemberId, typeof(MemberId), false);
            }
        }

        #endregion

        public MemberLineReference GetReferenceByClassMemberName(ClassMemberIdentifier classMember)
        {
            return _lineReferencesByClassMemberName.TryGet(classMember);
        }

        public void AddLineReference(ClassMemberIdentifier classMember, MemberLineReference memberLineReference)
        {
            // Setting through the indexer replaces any existing entry for this member instead of
            // throwing.
            _lineReferencesByClassMemberName[classMember] = memberLineReference;
        }

        public IList<LineReferencingClassMemberIdentifier> GetClassMemberStartLinesForComponentMember(MemberId componentMemberId)
        {
            // The index is built from whatever the map holds at this moment.
            if (_lineReferencingClassMembers == null)
            {
                _lineReferencingClassMembers = new ListDictionary<MemberId, LineReferencingClassMemberIdentifier>();
                // Entries are grouped by the component member that owns them, so each key of the
                // index lists only that component member's class members.
                var byCompMember = _lineReferencesByClassMemberName.GroupBy(p => p.Value.SnapshotComponentMemberId);
                foreach(var pair in byCompMember)
                {
                    foreach (var ide in pair.OrderBy(p => p.Value.LineNumber))
                        if (ide.Key.MemberName != null )
                        {
                            // Entries whose MemberName is null are left out of the index but stay
                            // in the main map.
                            LineReferencingClassMemberIdentifier identifier = new LineReferencingClassMemberIdentifier(ide.Key,
                                                                                                              ide.Value.LineNumber);
                            _lineReferencingClassMembers.Add(pair.Key, identifier);
                        }
                }
                    
            }
            return _lineReferencingClassMembers[componentMemberId];
        }
    }

    /// <summary>
    /// Represents a class member together with the line number on which it starts
    /// </summary>
    public struct LineReferencingClassMemberIdentifier
    {
        private readonly int _startLineNumber;
        private readonly ClassMemberIdentifier _classMember;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="classMember">The class member</param>
        /// <param name="startLineNumber">The class members start line number</param>
        public LineReferencingClassMemberIdentifier(ClassMemberIdentifier classMember, int startLineNumber)
        {
            _classMember = classMember;
            _startLineNumber = startLineNumber;
        }
        
        /// <summary>
        /// The start line number
        /// </summary>
        public int StartLineNumber
        {
            get { return _startLineNumber; }
        }
        
        /// <summary>
        /// The zero-based start line index
        /// </summary>
        public int StartLineIndex
        {
            get { return _startLineNumber - 1; }
        }

        /// <summary>
        /// The class member identifier for reference
        /// </summary>
        public ClassMemberIdentifier ClassMember
        {
            get { return _classMember; }
        }

    }

    
}

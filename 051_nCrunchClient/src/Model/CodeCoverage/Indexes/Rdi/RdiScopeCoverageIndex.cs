/*
 * Tracks the source line (member plus line index) on which each scope durable id sits, and keeps a
 * reverse list of scope ids per code member. UpdateScopes replaces a member's scopes, MapLines
 * moves their line indexes after an edit, RemoveCodeMember drops them, and GetScopeSourceLine
 * looks one up. Serialization groups scopes by member and writes a flag for each one saying
 * whether a line is known for it. Scopes with no known line are dropped on reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Rdi
{
    /// <summary>
    /// Pairs a scope id with the line it was found on; UpdateScopes takes a sequence of these.
    /// </summary>
    public struct MarkedRdiScope
    {
        public readonly SourceLine SourceLine;
        public readonly RdiScopeDurableId ScopeDurableId;
        public MarkedRdiScope(SourceLine sourceLine, RdiScopeDurableId scopeDurableId)
        {
            SourceLine = sourceLine;
            ScopeDurableId = scopeDurableId;
        }
    }

    [RequiresTypeForSerialization(typeof(RdiScopeDurableId))]
    public class RdiScopeCoverageIndex : ICoverageIndex, ISelfSerializable
    {
        private Dictionary<RdiScopeDurableId, SourceLine> _sourceLinesByScope = new Dictionary<RdiScopeDurableId, SourceLine>();
        /// <summary>
        /// Reverse map used to find a member's scopes when its lines move or it is removed.
        /// </summary>
        private ListDictionary<ModelCodeMember, RdiScopeDurableId> _scopesByCodeMember = new ListDictionary<ModelCodeMember, RdiScopeDurableId>();


        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(_scopesByCodeMember.Count);
            foreach (var member in _scopesByCodeMember.Keys)
            {
                context.Serializer.SerializeKnownType<ModelCodeMember>(context, member, true);
                var scopes = _scopesByCodeMember[member];

                context.Writer.Write(scopes.Count);
                foreach (var scope in scopes)
                {
                    // A scope listed under a member without a line entry gets only a false flag,
                    // so it does not appear after Deserialize.
                    if (_sourceLinesByScope.ContainsKey(scope))
                    {
                        context.Writer.Write(true);
                        context.Serializer.SerializeKnownType<RdiScopeDurableId>(context, scope);
                        // Only the line index is written; the member is taken from the group being
                        // written and is restored from the group on reading.
                        context.Writer.Write(_sourceLinesByScope[scope].LineIndex);
                    }
                    else
                    {
                        context.Writer.Write(false);
                    }
                }
            }
        }

        public void Deserialize(DeserializationContext context)
        {
            _sourceLinesByScope = new Dictionary<RdiScopeDurableId, SourceLine>();
            _scopesByCodeMember = new ListDictionary<ModelCodeMember, RdiScopeDurableId>();

            var numberOfMembersWithScopes = context.Reader.ReadInt32();
            while (numberOfMembersWithScopes > 0)
            {
                var member = context.Serializer.DeserializeKnownType<ModelCodeMember>(context, true);
                var numberOfScopes = context.Reader.ReadInt32();
                while (numberOfScopes > 0)
                {
                    if (context.Reader.ReadBoolean())
                    {
                        var scope = context.Serializer.DeserializeKnownType<RdiScopeDurableId>(context);
                        var lineIndex = context.Reader.ReadInt32();

                        _scopesByCodeMember.Add(member, scope);
                        // The SourceLine is rebuilt with the member of the enclosing group.
                        _sourceLinesByScope[scope] = new SourceLine(lineIndex, member);
                    }
                    else
                    {
                        // Scope cannot be located in code, we don't need to do anything at this point
                        // but ignore it and keep reading
                    }
                    numberOfScopes--;
                }
                numberOfMembersWithScopes--;
            }
        }

        public void AddCodeMember(ModelCodeMember memberId, int numberOfLines)
        {
        }

        public void MapLines(ModelCodeMember member, DocumentLineMap lineMap)
        {
            var scopes = _scopesByCodeMember[member];
            foreach (var scope in scopes)
            {
                var sourceLine = _sourceLinesByScope[scope];
                // The mapped index is stored as returned, including any negative value for a
                // deleted line.
                _sourceLinesByScope[scope] = new SourceLine(lineMap.GetUpdatedLineForLine(sourceLine.LineIndex), sourceLine.Member);
            }
        }

        public void RemoveCodeMember(ModelCodeMember codeMember)
        {
            // The line entries are removed first because finding them needs the member's list,
            // which RemoveAll then clears.
            foreach (var scope in _scopesByCodeMember[codeMember])
            {
                _sourceLinesByScope.Remove(scope);
            }
            _scopesByCodeMember.RemoveAll(codeMember);
        }

        public void UpdateScopes(ModelCodeMember member, IEnumerable<MarkedRdiScope> allScopesInMember)
        {
            // Clears the member's list first; ids that come back get their line entry overwritten
            // in the loop.
            _scopesByCodeMember.Clear(member);
            foreach (var scope in allScopesInMember)
            {
                _sourceLinesByScope[scope.ScopeDurableId] = scope.SourceLine;
                _scopesByCodeMember.Add(member, scope.ScopeDurableId);
            }
        }

        /// <summary>
        /// Returns null when the id has no recorded line, for example a scope that was skipped
        /// during Deserialize.
        /// </summary>
        public SourceLine? GetScopeSourceLine(RdiScopeDurableId scopeDurableId)
        {
            SourceLine sourceLine;
            if (_sourceLinesByScope.TryGetValue(scopeDurableId, out sourceLine))
            {
                return sourceLine;
            }
            return null;
        }

        /// <summary>
        /// Single-line edits are not tracked here; line indexes change only through MapLines.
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

    [Serializable]
    public struct SourceLine
    {
        /// <summary>
        /// Line index within Member, not within the whole document.
        /// </summary>
        public readonly int LineIndex;
        public readonly ModelCodeMember Member;

        public SourceLine(int lineIndex, ModelCodeMember member)
        {
            Member = member;
            LineIndex = lineIndex;
        }
    }
}

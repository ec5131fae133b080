/*
 * Keeps coverage points indexed two ways at once: per code member as an array of per-line lists,
 * and per test as one list for each component. Every point is threaded into both through its own
 * doubly linked pointers. Merging new coverage for a test walks the existing and new point
 * sequences together in member-Id then line order, inserting, updating or unlinking points and
 * reporting which members changed. Line remapping moves whole line lists to new indexes and
 * rewrites each point's LineIndex. Serialization stores member line slots first and then each
 * test's points bit-packed, so reading can relink points into the member lists as they arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Serialization;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core.ChangeTracking;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Model.Persistence;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    [RequiresTypeForSerialization(typeof(ModelTest))]
    [RequiresTypeForSerialization(typeof(ModelCodeMember))]
    [RequiresTypeForSerialization(typeof(PackingIndex<ModelTest>))]
    [RequiresTypeForSerialization(typeof(PackingIndex<ModelCodeMember>))]
    [RequiresTypeForSerialization(typeof(PackingIndex<ComponentUniqueName>))]
    [RequiresTypeForSerialization(typeof(ModelTest[]))]
    [RequiresTypeForSerialization(typeof(ModelCodeMember[]))]
    [RequiresTypeForSerialization(typeof(ComponentUniqueName[]))]
    public abstract class CoverageIndex<TPointType> : ICoverageIndex where TPointType : CoveragePoint
    {
        /// <summary>
        /// Per member, one slot per source line; a null slot marks a line with no list, which
        /// merging treats as a line outside the build unless EnforcePointAlignmentWithBuildMarkers
        /// is false.
        /// </summary>
        protected Dictionary<ModelCodeMember, MemberCoveragePointList<TPointType>[]> _coverageByMember;
        /// <summary>
        /// Per test, then per component, the list whose FirstPoint heads that test's chain of
        /// points; UnlinkFromTestList finds the chain head through the component of the point's
        /// member.
        /// </summary>
        protected Dictionary<ModelTest, Dictionary<ComponentUniqueName, TestCoveragePointList<TPointType>>> _coverageByTest;

        /// <summary>
        /// Subclass hook that writes a point's own payload after the shared member and line bits;
        /// ReadPoint must consume exactly the same bits in the same order.
        /// </summary>
        protected abstract void WritePoint(SerializationContext context, BitWriter writer, CoveragePoint point);
        protected abstract CoveragePoint ReadPoint(DeserializationContext context, BitReader reader, ModelTest test, ModelCodeMember codeMember, int lineIndex);

        /// <summary>
        /// Starts with capacity for 100 tests and 100 members; Deserialize re-creates both
        /// dictionaries sized from the stream.
        /// </summary>
        public CoverageIndex()
        {
            Initialise(100, 100);
        }

        /// <summary>
        /// Used to invalidate cached covering tests whenever a member's points change, so it must
        /// be set before any unlink, line removal or merge runs.
        /// </summary>
        public CoverageDatabase Database { get; set; }

        /// <summary>
        /// Replaces both dictionaries, dropping all points held before; the arguments are only
        /// initial capacities.
        /// </summary>
        protected void Initialise(int testCount, int memberCount)
        {
            _coverageByMember = new Dictionary<ModelCodeMember, MemberCoveragePointList<TPointType>[]>(memberCount);
            _coverageByTest = new Dictionary<ModelTest, Dictionary<ComponentUniqueName, TestCoveragePointList<TPointType>>>(testCount);
        }
        
        /// <summary>
        /// Writes, in order: the member packing index, the count of tests kept, the member line
        /// slots, then for each test its test object, its component count and, per component, the
        /// component key followed by its bit-packed points. Deserialize reads the same fields in
        /// the same order.
        /// </summary>
        public virtual void Serialize(SerializationContext context)
        {
            var memberIndex = new PackingIndex<ModelCodeMember>(_coverageByMember.Keys.ToArray());
            context.Serializer.SerializeKnownType(context, memberIndex);

            // Tests flagged removed are left out, and the count written next comes from this
            // filtered array so the reader's loop matches.
            var testsToWrite = _coverageByTest.Keys.Where(t => !t.IsRemoved).ToArray();

            context.Writer.Write(testsToWrite.Length);

            // Written before any points so the reader can rebuild empty member line lists first
            // and link each point into them as it is read.
            WriteCoverageLineBuildState(context, memberIndex);

            foreach (var test in testsToWrite)
            {
                context.Serializer.SerializeKnownType(context, test, cacheInstance: true);

                var dataByComponent = _coverageByTest[test];
                context.Writer.Write(dataByComponent.Count);

                foreach (var componentKey in dataByComponent.Keys)
                {
                    context.Serializer.SerializeKnownType(context, componentKey, cacheInstance: true);
                    // A fresh BitWriter per component ends with its own terminator bit and byte
                    // alignment, leaving the underlying writer on a byte boundary for the next
                    // component key.
                    WriteCoveragePointsForTest(context, new BitWriter(context.Writer), dataByComponent[componentKey], memberIndex);
                }
            }
        }

        /// <summary>
        /// Mirrors Serialize; member point lists are not stored in the member section, they are
        /// rebuilt by linking each test point read into the line lists created by
        /// ReadCoverageLineBuildState.
        /// </summary>
        public virtual void Deserialize(DeserializationContext context)
        {
            var memberIndex = context.Serializer.DeserializeKnownType<PackingIndex<ModelCodeMember>>(context);
            var testCount = context.Reader.ReadInt32();

            // Any data already held is discarded; capacities come from the stream's test count and
            // member count.
            Initialise(testCount, memberIndex.Items.Length);
            ReadCoverageLineBuildState(context, memberIndex);

            while (testCount-- > 0)
            {
                var test = context.Serializer.DeserializeKnownType<ModelTest>(context, cacheInstance: true);
                
                var dataByComponentCount = context.Reader.ReadInt32();
                var dataByComponent = new Dictionary<ComponentUniqueName, TestCoveragePointList<TPointType>>(dataByComponentCount);

                while (dataByComponentCount-- > 0)
                {
                    var component = context.Serializer.DeserializeKnownType<ComponentUniqueName>(context, cacheInstance: true);
                    // Each component's points are decoded by a fresh BitReader that realigns after
                    // the terminator bit.
                    dataByComponent[component] = ReadCoveragePointsForTest(context, new BitReader(context.Reader), memberIndex, test);
                }

                _coverageByTest[test] = dataByComponent;
            }
        }

        protected void WriteCoverageLineBuildState(SerializationContext context, PackingIndex<ModelCodeMember> memberIndex)
        {
            var writer = new BitWriter(context.Writer);

            for (uint memberId = 0; memberId < memberIndex.Items.Length; memberId++)
            {
                var coverage = _coverageByMember.TryGet(memberIndex.Items[(int)memberId]);
                writer.WriteBit(coverage != null);
                if (coverage != null)
                {
                    writer.WriteInt32(coverage.Length);
                    for (var a = 0; a < coverage.Length; a++)
                    {
                        writer.WriteBit(coverage[a] != null);
                    }
                }
            }

            writer.AlignAndFlush();
        }

        /// <summary>
        /// Rebuilds each member's line array with an empty list wherever a set bit appears and null
        /// slots elsewhere; members whose presence bit is clear get no entry at all.
        /// </summary>
        protected void ReadCoverageLineBuildState(DeserializationContext context, PackingIndex<ModelCodeMember> memberIndex)
        {
            var reader = new BitReader(context.Reader);

            for (uint memberId = 0; memberId < memberIndex.Items.Length; memberId++)
            {
                if (reader.ReadBit())
                {
                    var length = reader.ReadInt32();
                    var coverage = new MemberCoveragePointList<TPointType>[length];

                    for (var a = 0; a < length; a++)
                    {
                        if (reader.ReadBit())
                        {
                            coverage[a] = new MemberCoveragePointList<TPointType>(null);
                        }
                    }

                    _coverageByMember[memberIndex.Items[(int)memberId]] = coverage;
                }
            }
        }

        protected void WriteCoveragePointsForTest(SerializationContext context, BitWriter writer, IEnumerable<TPointType> points, PackingIndex<ModelCodeMember> memberIndex)
        {
            ModelCodeMember lastMember = null;
            var lastMemberId = 0;
            var lastLine = 0;

            foreach (var point in points)
            {
                if (point.CodeMember == lastMember)
                {
                    writer.WriteBit(false);
                    writer.WriteBit(true);

                    var gap = point.LineIndex - lastLine;
                    // Only forward gaps of 1 to 15 fit the 4-bit field; zero, backward or larger
                    // gaps fall back to the absolute line.
                    if (gap > 0 && gap < 16)
                    {
                        writer.WriteBit(true);
                        writer.WriteBits((uint)gap, 4);
                    }
                    else
                    {
                        writer.WriteBit(false);
                        writer.WriteUInt32((uint)point.LineIndex);
                    }
                }
                else
                {
                    // A member missing from the packing index cannot be encoded, so its point is
                    // dropped; lastMember stays unchanged, so further points of that member also
                    // reach this branch and are dropped.
                    lastMemberId = memberIndex.GetIndexIdForItem(point.CodeMember);
                    if (lastMemberId < 0)
                    {
                        continue;
                    }

                    writer.WriteBit(false);
                    writer.WriteBit(false);
                    writer.WriteBits((uint)lastMemberId, memberIndex.MaxBitsRequiredInItemStorage);
                    // The first point after a member change always carries an absolute line, even
                    // when a small gap would fit.
                    writer.WriteBit(false);
                    writer.WriteUInt32((uint)point.LineIndex);
                }

                WritePoint(context, writer, point);

                lastMember = point.CodeMember;
                lastLine = point.LineIndex;
            }

            // Terminator bit that ReadCoveragePointsForTest reads as its end-of-list marker; an
            // empty point sequence writes only this bit.
            writer.WriteBit(true);
            writer.AlignAndFlush();
        }

        /// <summary>
        /// Decodes the layout written by WriteCoveragePointsForTest into a new test list, appending
        /// points in stream order and linking each into its member's line list as it goes.
        /// </summary>
        public TestCoveragePointList<TPointType> ReadCoveragePointsForTest(DeserializationContext context, BitReader reader, PackingIndex<ModelCodeMember> memberIndex, ModelTest test)
        {
            var list = new TestCoveragePointList<TPointType>(null);

            ModelCodeMember lastMember = null;
            var lastLine = 0;

            for (;;)
            {
                var endOfList = reader.ReadBit();
                if (endOfList)
                {
                    reader.Align();
                    return list;
                }

                ModelCodeMember codeMember;
                // A clear bit means a member id follows; a set bit reuses the member of the
                // previous point.
                if (!reader.ReadBit())
                {
                    var numericalId = reader.ReadBits(memberIndex.MaxBitsRequiredInItemStorage);

                    codeMember = memberIndex.GetItemByIndexId((int)numericalId);
                    if (codeMember == null)
                    {
                        throw new System.Exception("Unable to identify code member with numerical ID " + numericalId);
                    }
                }
                else
                {
                    codeMember = lastMember;
                }

                int lineIndex;

                var lineDeltaFlag = reader.ReadBit();
                if (lineDeltaFlag)
                {
                    lineIndex = lastLine + (int)(reader.ReadBits(4));
                }
                else
                {
                    lineIndex = reader.ReadInt32();
                }

                var coveragePoint = ReadPoint(context, reader, test, codeMember, lineIndex);
                list.Add(coveragePoint);

                // Members or lines without a slot keep the point only in the test list.
                linkCoveragePointIntoCodeMember(codeMember, lineIndex, coveragePoint);

                lastMember = codeMember;
                lastLine = lineIndex;
            }
        }

        /// <summary>
        /// Appends the point to its member's list for its line only when the member has a line
        /// array and that slot already holds a list; otherwise the point is not linked on the
        /// member side. The add runs under a lock on that list object.
        /// </summary>
        private void linkCoveragePointIntoCodeMember(ModelCodeMember codeMember, int lineIndex, CoveragePoint coveragePoint)
        {
            var usageLines = _coverageByMember.TryGet(codeMember);
            if (usageLines == null)
            {
                return;
            }

            var memberList = usageLines[lineIndex];
            if (memberList != null)
            {
                lock (memberList)
                {
                    memberList.Add(coveragePoint);
                }
            }
        }

        /// <summary>
        /// Unlinks every point of the test, across all its components, from the member line lists
        /// and then drops the test's entry; an unknown test is ignored. The walk can keep following
        /// NextPointForSameTest because unlinking from a member list leaves the test links
        /// untouched.
        /// </summary>
        public void RemoveTest(ModelTest test)
        {
            var byComponent = _coverageByTest.TryGet(test);
            if (byComponent == null)
            {
                return;
            }

            foreach (var geometry in byComponent)
            {
                for (var p = geometry.Value.FirstPoint; p != null; p = p.NextPointForSameTest)
                {
                    UnlinkFromCodeMemberList(p);
                }
            }

            _coverageByTest.Remove(test);
        }

        /// <summary>
        /// Installs an all-null line array of the given length, replacing any array already held
        /// for the member without unlinking its points.
        /// </summary>
        public void AddCodeMember(ModelCodeMember member, int numberOfLines)
        {
            _coverageByMember[member] = new MemberCoveragePointList<TPointType>[numberOfLines];
        }

        /// <summary>
        /// Unlinks every point on each of the member's lines from its test list, then removes the
        /// member; the member must already be present, since the dictionary indexer throws for a
        /// missing key.
        /// </summary>
        public void RemoveCodeMember(ModelCodeMember codeMember)
        {
            var coverageLines = _coverageByMember[codeMember];

            foreach (var list in coverageLines)
            {
                if (list != null)
                {
                    foreach (var point in list)
                    {
                        UnlinkFromTestList(point);
                    }
                }
            }

            _coverageByMember.Remove(codeMember);
        }

        /// <summary>
        /// Reshapes a member's line array to newSize through MapLines, letting the line map decide
        /// where kept lines land.
        /// </summary>
        private void resizeMemberData(ModelCodeMember codeMember, int newSize)
        {
            var oldSize = _coverageByMember[codeMember].Length;

            var lineMap = new DocumentLineMap(oldSize, newSize);
            
            if (newSize < oldSize)
            {
                // If we have removed lines, we need to make these removals explicit in the map so 
                // the out-of-bounds warning remains accurate
                for (var lineIndex = newSize; lineIndex < oldSize; lineIndex++)
                {
                    lineMap.MapLine(lineIndex, -1);
                }
            }

            // The map's source size equals the current array length, so MapLines does not call
            // back into this method.
            MapLines(codeMember, lineMap);
        }

        public void MapLines(ModelCodeMember member, DocumentLineMap lineMap)
        {
            var originalList = _coverageByMember.TryGet(member);
            if (originalList == null)
            {
                throw new CoverageMappingException("Cannot map coverage data for member '" + member + "', it has not yet been reported to the coverage database");
            }

            var newList = new MemberCoveragePointList<TPointType>[lineMap.ToSize];

            // On a size mismatch the data is first reshaped to the map's source size. That
            // recursion replaces the stored array, so this loop then walks the replaced array.
            if (lineMap.FromSize != originalList.Length)
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Line map is the wrong size for code member (" + lineMap.FromSize + " should be " + originalList.Length + ") for code member " + member.Id);
                resizeMemberData(member, lineMap.FromSize);
                originalList = _coverageByMember[member];
            }

            for (var originalLine = 0; originalLine < originalList.Length; originalLine++)
            {
                var newLine = lineMap.GetUpdatedLineForLine(originalLine);

                if (newLine >= 0 && newLine < newList.Length)
                {
                    var memberList = originalList[originalLine];
                    newList[newLine] = memberList;

                    if (memberList != null)
                    {
                        foreach (var point in memberList)
                        {
                            // Every point in a line list must carry that list's index; a mismatch
                            // means the two sides of the index no longer agree.
                            if (point.LineIndex != originalLine)
                            {
                                throw new CoverageMappingException("Test " + point.Test.TestName + " has inconsistent coverage data during map relocation (line index " + point.LineIndex + " should be " + originalLine + ")");
                            }

                            point.LineIndex = newLine;
                        }
                    }
                }
                else if (newLine == -1)
                {
                    var memberList = originalList[originalLine];
                    if (memberList != null)
                    {
                        foreach (var point in memberList)
                        {
                            if (point.LineIndex != originalLine)
                            {
                                throw new CoverageMappingException("Test " + point.Test.TestName + " has inconsistent coverage data during map removal (line index " + point.LineIndex + " should be " + originalLine + ")");
                            }

                            UnlinkFromTestList(point);
                        }
                    }
                }
                else
                {
                    throw new CoverageMappingException("Line map directs to an out of bounds index (" + newLine + " of max " + (newList.Length - 1) + ") for code member " + member.Id);
                }
            }

            // Only at this point is the reshaped array stored, replacing the old one.
            _coverageByMember[member] = newList;
        }

        /// <summary>
        /// Creates an empty list for the line if none exists; repeated calls leave an existing list
        /// alone. The line index must lie inside the member's array.
        /// </summary>
        public void AddLineToCodeMember(ModelCodeMember member, int lineIndex)
        {
            var currentData = _coverageByMember[member][lineIndex];
            if (currentData == null)
            {
                _coverageByMember[member][lineIndex] = new MemberCoveragePointList<TPointType>(null);
            }
        }

        /// <summary>
        /// Unlinks each point on the line from its test list, then clears the slot, so the line
        /// reads as outside the build again; the line must already hold a list for the foreach to
        /// run.
        /// </summary>
        public void RemoveLineFromCodeMember(ModelCodeMember member, int lineIndex)
        {
            foreach (var point in _coverageByMember[member][lineIndex])
            {
                UnlinkFromTestList(point);
            }

            _coverageByMember[member][lineIndex] = null;

            Database.InvalidateCoveringTestsByCodeMember(member);
        }

        /// <summary>
        /// Unknown members give an empty array; known members give the stored array itself, not a
        /// copy.
        /// </summary>
        public MemberCoveragePointList<TPointType>[] GetCoverageLinesForCodeMember(ModelCodeMember member)
        {
            if (!_coverageByMember.ContainsKey(member))
            {
                return new MemberCoveragePointList<TPointType>[0];
            }
            else
            {
                return _coverageByMember[member];
            }
        }

        /// <summary>
        /// Returns the shared Empty list when either the test or the component has no entry.
        /// </summary>
        public TestCoveragePointList<TPointType> GetCoverageForTest(ModelTest test, ComponentUniqueName componentUniqueName)
        {
            if (!_coverageByTest.ContainsKey(test))
            {
                return TestCoveragePointList<TPointType>.Empty;
            }

            var byComponent = _coverageByTest[test];
            if (!byComponent.ContainsKey(componentUniqueName))
            {
                return TestCoveragePointList<TPointType>.Empty;
            }

            return byComponent[componentUniqueName];
        }

        /// <summary>
        /// Splices the point out of its test chain by relinking its neighbours, moving the chain
        /// head when the point was first. The point's own Next and Previous pointers are left as
        /// they were, which lets callers step to the following point after unlinking.
        /// </summary>
        private void UnlinkFromTestList(CoveragePoint point)
        {
            if (point.PreviousPointForSameTest == null)
            {
                // This is the first in the list for its test, reassign the list start for this test
                _coverageByTest[point.Test][point.CodeMember.Component.UniqueName].FirstPoint = point.NextPointForSameTest;

                if (point.NextPointForSameTest != null)
                {
                    point.NextPointForSameTest.PreviousPointForSameTest = null;
                }
            }
            else
            {
                point.PreviousPointForSameTest.NextPointForSameTest = point.NextPointForSameTest;
                if (point.NextPointForSameTest != null)
                {
                    point.NextPointForSameTest.PreviousPointForSameTest = point.PreviousPointForSameTest;
                }
            }
        }

        /// <summary>
        /// Same splice for the member line chain, using the point's current LineIndex to find the
        /// head, followed by invalidation of that member's covering tests in Database.
        /// </summary>
        private void UnlinkFromCodeMemberList(CoveragePoint point)
        {
            if (point.PreviousPointForSameCodeMemberLine == null)
            {
                // This is the first in the list for its code member line, reassign the list start for this code member line
                _coverageByMember[point.CodeMember][point.LineIndex].FirstPoint = point.NextPointForSameCodeMemberLine;

                if (point.NextPointForSameCodeMemberLine != null)
                {
                    point.NextPointForSameCodeMemberLine.PreviousPointForSameCodeMemberLine = null;
                }
            }
            else
            {
                point.PreviousPointForSameCodeMemberLine.NextPointForSameCodeMemberLine = point.NextPointForSameCodeMemberLine;
                if (point.NextPointForSameCodeMemberLine != null)
                {
                    point.NextPointForSameCodeMemberLine.PreviousPointForSameCodeMemberLine = point.PreviousPointForSameCodeMemberLine;
                }
            }

            Database.InvalidateCoveringTestsByCodeMember(point.CodeMember);
        }

        /// <summary>
        /// When true, merged points land only on lines that already hold a list; a subclass
        /// returning false lets merging create lists for new lines.
        /// </summary>
        protected virtual bool EnforcePointAlignmentWithBuildMarkers => true;

        /// <summary>
        /// Merges a test's new points for one component into its existing chain, both ordered by
        /// member Id and then line. A new point that sorts before the current existing point is
        /// inserted, an existing point that sorts before the new one is removed, and equal
        /// positions update the existing point in place. Existing points left after the new
        /// sequence ends are removed. Returns each member whose points were added or removed, or
        /// whose update was reported.
        /// </summary>
        public HashSet<ModelCodeMember> MergeNewLineCoverageDataIntoIndexReturningChangedCodeMembers(ModelTest test, ComponentUniqueName componentUniqueName, ICoveragePointIterator<TPointType> newCoveragePoints)
        {
            var byComponent = _coverageByTest.TryGet(test);
            // A test or component seen for the first time starts with an empty list, which is
            // stored at the end.
            var existingPoints = (byComponent == null ? null : byComponent.TryGet(componentUniqueName)) ?? new TestCoveragePointList<TPointType>(null);

            var oldPoint = existingPoints.FirstPoint;
            CoveragePoint lastInsertedPoint = null;

            ModelCodeMember previousNewPointCodeMember = null;
            var previousNewPointLineIndex = 0;

            var changedCodeMembers = new HashSet<ModelCodeMember>();

            while (!newCoveragePoints.IsEnd)
            {
                var currentNewPointCodeMember = newCoveragePoints.CurrentCodeMember;
                var currentNewPointLineIndex = newCoveragePoints.CurrentLineIndex;

                // Rejects new points that do not rise strictly in member Id and line, since the
                // merge walk relies on that order.
                ensurePointSequenceIsConsistent(test, previousNewPointCodeMember, previousNewPointLineIndex, currentNewPointCodeMember, currentNewPointLineIndex);

                bool repeat;
                do
                {
                    repeat = false;

                    // Negative when the new point comes first or no existing points remain,
                    // positive when the existing point comes first, zero when both sit on the same
                    // member and line.
                    var compare = CoveragePoint.CompareExistingPointToCurrentNewPoint(oldPoint, newCoveragePoints);
                    if (compare < 0)
                    {
                        var newCoveragePoint = newCoveragePoints.GetCoveragePoint();
                        var memberData = _coverageByMember.TryGet(newCoveragePoint.CodeMember);

                        if (memberData == null)
                        {
                            throw new CoverageMappingException("Code member " + newCoveragePoint.CodeMember + " is not represented in the coverage index.  Have build results been correctly recorded?");
                        }

                        // New points on lines outside the member's array are skipped without
                        // error.
                        if (newCoveragePoint.LineIndex < memberData.Length && newCoveragePoint.LineIndex >= 0)
                        {
                            var isNewLineForCodeMember = memberData[newCoveragePoint.LineIndex] == null;

                            if (EnforcePointAlignmentWithBuildMarkers && isNewLineForCodeMember)
                            {
                                // Ignore all coverage that was not included in the build (search breakpoints)
                                // This helps us to avoid producing coverage in the view for data that isn't reliable.
                            }
                            else
                            {
                                if (isNewLineForCodeMember)
                                {
                                    AddLineToCodeMember(newCoveragePoint.CodeMember, newCoveragePoint.LineIndex);
                                }

                                // Insertion is anchored on the last point inserted or kept, which
                                // keeps the chain in order.
                                existingPoints.Insert(newCoveragePoint, lastInsertedPoint);
                                memberData[newCoveragePoint.LineIndex].Add(newCoveragePoint);

                                Database.InvalidateCoveringTestsByCodeMember(newCoveragePoint.CodeMember);

                                lastInsertedPoint = newCoveragePoint;
                                changedCodeMembers.Add(newCoveragePoint.CodeMember);
                            }
                        }
                    }
                    else if (compare > 0)
                    {
                        // Remove the remaining existing points since they are no longer valid
                        while (oldPoint != null && CoveragePoint.CompareExistingPointToCurrentNewPoint(oldPoint, newCoveragePoints) > 0)
                        {
                            UnlinkFromCodeMemberList(oldPoint);
                            UnlinkFromTestList(oldPoint);

                            changedCodeMembers.Add(oldPoint.CodeMember);
                            oldPoint = oldPoint.NextPointForSameTest;
                        }

                        // After the stale points are removed, the same new point is compared again
                        // against the first remaining existing point.
                        repeat = true;
                    }
                    else
                    {
                        // Same member and line: the existing point object is kept and updated from
                        // the new data, and it becomes the anchor for later insertions.
                        var geometryNeedsUpdate = newCoveragePoints.TryUpdateCoveragePoint((TPointType)oldPoint);
                        if (geometryNeedsUpdate)
                        {
                            changedCodeMembers.Add(oldPoint.CodeMember);
                        }
                        lastInsertedPoint = oldPoint;
                        oldPoint = oldPoint == null ? null : oldPoint.NextPointForSameTest;
                    }
                }
                while (repeat);

                previousNewPointCodeMember = currentNewPointCodeMember;
                previousNewPointLineIndex = currentNewPointLineIndex;

                newCoveragePoints.Next();
            }

            // Remove the remaining existing points since they are no longer valid
            while (oldPoint != null)
            {
                // Each unlinked point keeps its own Next pointer, so the walk continues through
                // points that are no longer in the chain.
                UnlinkFromTestList(oldPoint);
                UnlinkFromCodeMemberList(oldPoint);

                changedCodeMembers.Add(oldPoint.CodeMember);
                oldPoint = oldPoint.NextPointForSameTest;
            }

            if (!_coverageByTest.ContainsKey(test))
            {
                _coverageByTest[test] = new Dictionary<ComponentUniqueName, TestCoveragePointList<TPointType>>();
            }

            // Stored even when empty, so the test and component have an entry after any merge.
            _coverageByTest[test][componentUniqueName] = existingPoints;

            return changedCodeMembers;
        }

        private static void ensurePointSequenceIsConsistent(ModelTest test, ModelCodeMember previousNewPointCodeMember, int previousNewPointLineIndex, ModelCodeMember newPointCodeMember, int newPointLineIndex)
        {
            if (previousNewPointCodeMember != null)
            {
                if (previousNewPointCodeMember == newPointCodeMember)
                {
                    if (previousNewPointLineIndex >= newPointLineIndex)
                    {
                        throw new CoverageMappingException("Line indexes in new coverage for test " + test.TestName + " are reported out of order (" + newPointLineIndex + " should be greater than " + previousNewPointLineIndex + ")");
                    }
                }
                else if (previousNewPointCodeMember.Id.CompareTo(newPointCodeMember.Id) >= 0)
                {
                    throw new CoverageMappingException("Code members in new coverage for test " + test.TestName + " are reported out of order (" + newPointCodeMember.Id + " should be later than " + previousNewPointCodeMember.Id + ")");
                }
            }
        }
    }
}

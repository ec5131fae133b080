/*
 * Keeps coverage data per code member: a per-line array of nullable class-method ids, plus seven
 * coverage indexes (line, exception, entry, scope start, scope end, data point and scope) that are
 * grouped in _indexes so member, line and test changes reach all of them. A member must be added
 * with AddCodeMember before it is merged, mapped or queried by line, because those methods index
 * the dictionary directly and throw KeyNotFoundException for an unknown member. Source edits go
 * through MapLinesInDatabase, which remaps every index and the id array, drops the cached
 * covering-test set and publishes ModelCodeMemberLinesMappedEvent. Only the line, exception and
 * entry indexes and the id table are serialized; the RDI indexes come back empty after
 * deserialization, sized from the id arrays. Packing is handled by the line index alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Model.CodeCoverage.Indexes.Rdi;
using nCrunch.Client.Model.Persistence;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.Model.CodeCoverage
{
	[RequiresTypeForSerialization(typeof(LineCoverageIndex))]
	[RequiresTypeForSerialization(typeof(ExceptionCoverageIndex))]
	[RequiresTypeForSerialization(typeof(EntryCoverageIndex))]
	[RequiresTypeForSerialization(typeof(RdiCoverageIndex<RdiScope>))]
	[RequiresTypeForSerialization(typeof(RdiCoverageIndex<RdiDataPoint>))]
	[RequiresTypeForSerialization(typeof(RdiScopeCoverageIndex))]
	[RequiresTypeForSerialization(typeof(Dictionary<ModelCodeMember, ulong?>))]
	public class CoverageDatabase : ISelfSerializable
	{
		private LineCoverageIndex _lineCoverage;
		private ExceptionCoverageIndex _exceptionCoverage;
		private EntryCoverageIndex _entryCoverage;
		private RdiCoverageIndex<RdiScope> _scopeStartCoverage;
		private RdiCoverageIndex<RdiScope> _scopeEndCoverage;
		private RdiCoverageIndex<RdiDataPoint> _dataPointCoverage;
		private RdiScopeCoverageIndex _scopeCoverage;

		/// <summary>
		/// Holds all seven indexes so that AddCodeMember, MapLines, adding or removing a line, and
		/// removing a test or member reach each of them. It is rebuilt in initialise, so it must be
		/// rebuilt whenever any index field is replaced.
		/// </summary>
		private ICoverageIndex[] _indexes;

		/// <summary>
		/// Has one slot per line of the member: the class-method id the build gave that line, or
		/// null when the line has none. The array length is the member's line count and is kept
		/// equal to the size the indexes were given.
		/// </summary>
		private Dictionary<ModelCodeMember, ulong?[]> _classMethodIdsByCodeMember;
		/// <summary>
		/// A lazy cache filled by GetTestsCoveringCodeMember. Its entries are dropped by
		/// InvalidateCoveringTestsByCodeMember, MapLinesInDatabase and
		/// RemoveCodeMemberFromDatabase.
		/// </summary>
		private Dictionary<ModelCodeMember, HashSet<ModelTest>> _coveringTestsByCodeMember;

		/// <summary>
		/// The line, exception and entry indexes are created here and not in initialise, because
		/// Deserialize replaces them with the instances it reads before it calls initialise.
		/// </summary>
		public CoverageDatabase()
		{
            _classMethodIdsByCodeMember = new Dictionary<ModelCodeMember, ulong?[]>();

			_lineCoverage = new LineCoverageIndex();
			_exceptionCoverage = new ExceptionCoverageIndex();
			_entryCoverage = new EntryCoverageIndex();

			initialise();
        }

		/// <summary>
		/// Creates new RDI indexes and an empty covering-test cache, and rebuilds _indexes from the
		/// current line, exception and entry instances. It also points those three indexes back at
		/// this database. After deserialization, any earlier RDI data and cached test sets are
		/// discarded here.
		/// </summary>
		private void initialise()
		{
			_scopeStartCoverage = new RdiCoverageIndex<RdiScope>();
			_scopeEndCoverage = new RdiCoverageIndex<RdiScope>();
			_dataPointCoverage = new RdiCoverageIndex<RdiDataPoint>();
			_scopeCoverage = new RdiScopeCoverageIndex();

			_coveringTestsByCodeMember = new Dictionary<ModelCodeMember, HashSet<ModelTest>>();

			_indexes = new ICoverageIndex[] { _lineCoverage, _exceptionCoverage, _entryCoverage, _scopeStartCoverage, _scopeEndCoverage, _dataPointCoverage, _scopeCoverage };

			_lineCoverage.Database = this;
			_exceptionCoverage.Database = this;
			_entryCoverage.Database = this;
		}

		/// <summary>
		/// Builds packing indexes over the full test, member and component lists and passes them to
		/// the line index. Only the line index takes part in packing.
		/// </summary>
		public void BeginPacking(int numberOfSections, ModelTest[] allTests, ModelCodeMember[] allCodeMembers, ComponentUniqueName[] allComponentNames)
		{
			PackingIndex<ModelTest> testPackingIndex = new PackingIndex<ModelTest>(allTests);
			PackingIndex<ModelCodeMember> codeMemberPackingIndex = new PackingIndex<ModelCodeMember>(allCodeMembers);
			PackingIndex<ComponentUniqueName> componentUniqueNamePackingIndex = new PackingIndex<ComponentUniqueName>(allComponentNames);
			_lineCoverage.BeginPacking(numberOfSections, testPackingIndex, codeMemberPackingIndex, componentUniqueNamePackingIndex);
		}

		public void PackSection(int sectionIndex)
		{
			_lineCoverage.PackSection(sectionIndex);
		}

		public void UnpackSection(int sectionIndex)
		{
			_lineCoverage.UnpackSection(sectionIndex);
		}

		public int PackedSectionCount
		{
			get { return _lineCoverage.PackedSectionCount; }
		}

		/// <summary>
		/// Writes the three indexes in a fixed order, then the id table. Deserialize reads them in
		/// the same order, so the two methods must change together. The RDI indexes and the
		/// covering-test cache are not written.
		/// </summary>
		public void Serialize(SerializationContext context)
		{
			context.Serializer.SerializeKnownType<LineCoverageIndex>(context, _lineCoverage);
			context.Serializer.SerializeKnownType<ExceptionCoverageIndex>(context, _exceptionCoverage);
			context.Serializer.SerializeKnownType<EntryCoverageIndex>(context, _entryCoverage);

			writeMemberMethodIds(context);
		}

		public void Deserialize(DeserializationContext context)
		{
			_lineCoverage = context.Serializer.DeserializeKnownType<LineCoverageIndex>(context);
			_exceptionCoverage = context.Serializer.DeserializeKnownType<ExceptionCoverageIndex>(context);
			_entryCoverage = context.Serializer.DeserializeKnownType<EntryCoverageIndex>(context);

			readMemberMethodIds(context);

			// Must run after the three indexes are read, so that _indexes and the Database
			// back-references point at the new instances.
			initialise();

			// The RDI indexes start empty, so each stored member is added again with the line
			// count from its id array. This keeps their sizes equal to the id table.
			foreach (var mapping in _classMethodIdsByCodeMember)
			{
				_scopeStartCoverage.AddCodeMember(mapping.Key, mapping.Value.Length);
				_scopeEndCoverage.AddCodeMember(mapping.Key, mapping.Value.Length);
				_dataPointCoverage.AddCodeMember(mapping.Key, mapping.Value.Length);
				_scopeCoverage.AddCodeMember(mapping.Key, mapping.Value.Length);
            }
        }

		/// <summary>
		/// Returns the length of the member's id array and throws KeyNotFoundException for a member
		/// that was never added.
		/// </summary>
		public int GetLineCountForCodeMember(ModelCodeMember codeMember)
		{
			return _classMethodIdsByCodeMember[codeMember].Length;
		}

		public bool ContainsCodeMember(ModelCodeMember codeMember)
		{
			return _classMethodIdsByCodeMember.ContainsKey(codeMember);
		}

		/// <summary>
		/// Replaces any existing entry with an all-null array of the given size and registers the
		/// member with every index. Adding an existing member again clears its stored ids.
		/// </summary>
		public void AddCodeMember(ModelCodeMember codeMember, int numberOfLines)
		{
            Logger.LogLine("Adding code member " + codeMember + " to coverage database with size " + numberOfLines);

			_classMethodIdsByCodeMember[codeMember] = new ulong?[numberOfLines];

			foreach (var index in _indexes)
				index.AddCodeMember(codeMember, numberOfLines);
		}

		/// <summary>
		/// Format: the member count, then for each member the member itself, its line count and one
		/// flag per line, with the 64-bit id after each true flag. Example: ids [null, 7] are
		/// written as 2, false, true, 7.
		/// </summary>
		private void writeMemberMethodIds(SerializationContext context)
		{
			context.Writer.Write(_classMethodIdsByCodeMember.Count);

			foreach (var codeMember in _classMethodIdsByCodeMember)
			{
				context.Serializer.SerializeKnownType<ModelCodeMember>(context, codeMember.Key, true);
				context.Writer.Write(codeMember.Value.Length);

				foreach (var point in codeMember.Value)
				{
					if (point == null)
						context.Writer.Write(false);
					else
					{
						context.Writer.Write(true);
						context.Writer.Write(point.Value);
					}
				}
			}
		}

		/// <summary>
		/// Reads the layout written by writeMemberMethodIds. A line whose flag is false stays null
		/// in the new array.
		/// </summary>
		private void readMemberMethodIds(DeserializationContext context)
		{
			var count = context.Reader.ReadInt32();

			_classMethodIdsByCodeMember = new Dictionary<ModelCodeMember, ulong?[]>(count);

			while (count > 0)
			{
				var codeMember = context.Serializer.DeserializeKnownType<ModelCodeMember>(context, true);
				var lineCount = context.Reader.ReadInt32();
				var entries = new ulong?[lineCount];

				for (var index = 0; index < lineCount; index++)
				{
					if (context.Reader.ReadBoolean())
						entries[index] = context.Reader.ReadUInt64();
				}

				_classMethodIdsByCodeMember[codeMember] = entries;
				count--;
			}
		}

		/// <summary>
		/// Throws for an unknown member and for a lineIndex outside 0 to line count - 1.
		/// </summary>
		public ulong? GetClassMethodIdForCodeMemberLine(ModelCodeMember codeMember, int lineIndex)
		{
			return _classMethodIdsByCodeMember[codeMember][lineIndex];
		}

		public TestCoveragePointList<LineCoveragePoint> GetLineCoverageForTest(ModelTest test, ComponentUniqueName componentUniqueName)
		{
			return _lineCoverage.GetCoverageForTest(test, componentUniqueName);
		}

		public TestCoveragePointList<ExceptionCoveragePoint> GetExceptionCoverageForTest(ModelTest test, ComponentUniqueName componentUniqueName)
		{
			return _exceptionCoverage.GetCoverageForTest(test, componentUniqueName);
		}

		public TestCoveragePointList<EntryCoveragePoint> GetEntryCoverageForTest(ModelTest test, ComponentUniqueName componentUniqueName)
		{
			return _entryCoverage.GetCoverageForTest(test, componentUniqueName);
		}

		public SourceLine? GetStartingSourceLineOfScope(RdiScopeDurableId scopeDurableId)
		{
			return _scopeCoverage.GetScopeSourceLine(scopeDurableId);
		}

		public IEnumerable<RdiScope> GetScopesStartingOnMemberLine(ModelCodeMember codeMember, int lineIndex)
		{
			return _scopeStartCoverage.Get(codeMember, lineIndex);
		}

		public IEnumerable<RdiScope> GetScopesEndingOnMemberLine(ModelCodeMember codeMember, int lineIndex)
		{
			return _scopeEndCoverage.Get(codeMember, lineIndex);
		}

		public IEnumerable<RdiDataPoint> GetDataPointsOnMemberLine(ModelCodeMember codeMember, int lineIndex)
		{
			return _dataPointCoverage.Get(codeMember, lineIndex);
		}

		public MemberCoveragePointList<LineCoveragePoint>[] GetLineCoverageForCodeMember(ModelCodeMember codeMember)
		{
			return _lineCoverage.GetCoverageLinesForCodeMember(codeMember);
		}

		public MemberCoveragePointList<ExceptionCoveragePoint>[] GetExceptionCoverageForCodeMember(ModelCodeMember codeMember)
		{
			return _exceptionCoverage.GetCoverageLinesForCodeMember(codeMember);
		}

		public MemberCoveragePointList<EntryCoveragePoint>[] GetEntryCoverageForCodeMember(ModelCodeMember codeMember)
		{
			return _entryCoverage.GetCoverageLinesForCodeMember(codeMember);
		}

		/// <summary>
		/// Returns the cached set when there is one; otherwise it builds the set from the member's
		/// line, exception and entry coverage, including points of removed tests, and caches it. A
		/// member that is not in the id table gets an empty set, which is also cached. Callers
		/// receive the cached instance itself.
		/// </summary>
		public HashSet<ModelTest> GetTestsCoveringCodeMember(ModelCodeMember codeMember)
		{
			var coveringTests = _coveringTestsByCodeMember.TryGet(codeMember);

			if (coveringTests == null)
			{
				coveringTests = _coveringTestsByCodeMember[codeMember] = new HashSet<ModelTest>();

				if (!_classMethodIdsByCodeMember.ContainsKey(codeMember))
					return coveringTests;

				// The three per-line arrays have different element types, so they are viewed as
				// untyped enumerables and joined into one sequence of per-line lists.
				var codeMemberCoverage = _lineCoverage.GetCoverageLinesForCodeMember(codeMember)
					.Cast<IEnumerable>()
					.Concat(_exceptionCoverage.GetCoverageLinesForCodeMember(codeMember))
					.Concat(_entryCoverage.GetCoverageLinesForCodeMember(codeMember));

				foreach (var coverage in codeMemberCoverage)
				{
					// A null entry is a line that has no list, and it is skipped.
					if (coverage == null)
						continue;

					// Each per-line list is cast to IEnumerableWithRemovedTests; a list that does
					// not implement it throws InvalidCastException here.
					foreach (var point in ((IEnumerableWithRemovedTests)coverage).EnumerateWithRemovedTests())
						coveringTests.Add(point.Test);
				}
			}

			return coveringTests;

		}

		/// <summary>
		/// Remaps one member from lineMap.FromSize lines to ToSize lines: the indexes first, then
		/// the id array, where each old line moves to its updated index and a line mapped to a
		/// negative index is dropped. Example: if the map sends 0→0, 1→-1 and 2→1, ids [a, b, c]
		/// become [a, c]. New slots that no old line maps to stay null.
		/// </summary>
		public void MapLinesInDatabase(ModelCodeMember codeMember, DocumentLineMap lineMap)
		{
			Logger.LogLine("Mapping coverage database lines for " + codeMember + " from size " + lineMap.FromSize + " to size " + lineMap.ToSize);

			lineMap.CheckConsistency();

			var currentMethodIds = _classMethodIdsByCodeMember[codeMember];
			var mapped = new ulong?[lineMap.ToSize];

			// On a size mismatch the member is first resized to the map's FromSize, which
			// recursively maps the indexes; the loop below then uses the resized array.
			if (currentMethodIds.Length != lineMap.FromSize)
			{
				ServiceLocator.Get<IErrorHandler>().LogError("Cannot map build source line data (length " + currentMethodIds.Length + ") because the map is the wrong size (" + lineMap.FromSize + ")");
				resizeMemberData(codeMember, lineMap.FromSize);
				currentMethodIds = _classMethodIdsByCodeMember[codeMember];
			}

			// Every index is mapped with the same map before the id array is replaced. After a
			// resize, the indexes already have FromSize lines.
			foreach (var index in _indexes)
				index.MapLines(codeMember, lineMap);

			for (var lineIndex = 0; lineIndex < currentMethodIds.Length; lineIndex++)
			{
				var newLineIndex = lineMap.GetUpdatedLineForLine(lineIndex);

				if (newLineIndex < 0)
					continue;

				mapped[newLineIndex] = currentMethodIds[lineIndex];
			}

			_classMethodIdsByCodeMember[codeMember] = mapped;

			// The cached covering tests are dropped because the per-line lists have moved. The
			// published event carries the same map that was applied here.
			InvalidateCoveringTestsByCodeMember(codeMember);
			EventRouter.Publish(new ModelCodeMemberLinesMappedEvent(codeMember, lineMap));
		}

		private void resizeMemberData(ModelCodeMember codeMember, int newSize)
		{
			var currentLines = _classMethodIdsByCodeMember[codeMember].Length;
			var resize = new DocumentLineMap(currentLines, newSize);

			if (newSize < currentLines)
			{
				for (var i = newSize; i < currentLines; i++)
					resize.MapLine(i, -1);
			}

			MapLinesInDatabase(codeMember, resize);
		}

		/// <summary>
		/// Merges one build's per-line ids into the stored array; if the lengths differ, it logs
		/// and first resizes the array to the incoming length. Per line: null to id adds the line
		/// to every index and records the id in impactedMethodIds; id to null removes the line from
		/// every index; id to id overwrites the value without touching the indexes or
		/// impactedMethodIds; null to null does nothing.
		/// </summary>
		public void MergeNewBuildSourceLineDataIntoDatabase(ModelCodeMember codeMember, ulong?[] classMethodIdsByLineIndex, HashSet<ulong> impactedMethodIds)
		{
			var existingLines = _classMethodIdsByCodeMember[codeMember];

			if (existingLines.Length != classMethodIdsByLineIndex.Length)
			{
				ServiceLocator.Get<IErrorHandler>().LogError("Tried to merge build source line data length=" + classMethodIdsByLineIndex.Length + " into existing line data length=" + existingLines.Length + ".  Has line data not been mapped correctly? (" + codeMember + ")");
				resizeMemberData(codeMember, classMethodIdsByLineIndex.Length);

				// Resizing replaces the array in the dictionary, so the array must be fetched
				// again before this method writes into it.
				existingLines = _classMethodIdsByCodeMember[codeMember];
			}

			for (var i = 0; i < existingLines.Length; i++)
			{
				var current = existingLines[i];
				var incoming = classMethodIdsByLineIndex[i];

				if (current == null)
				{
					if (incoming != null)
					{
						existingLines[i] = incoming.Value;
						impactedMethodIds.Add(incoming.Value);

						foreach (var index in _indexes)
							index.AddLineToCodeMember(codeMember, i);
					}
				}
				else
				{
					if (incoming == null)
					{
						existingLines[i] = null;

						foreach (var index in _indexes)
							index.RemoveLineFromCodeMember(codeMember, i);
					}
					else
						existingLines[i] = incoming;
				}
			}
		}

		/// <summary>
		/// Replaces the member's scope records in the index that GetStartingSourceLineOfScope
		/// reads.
		/// </summary>
		public void UpdateRdiScopeStartingPositionsReverseIndex(ModelCodeMember codeMember, IEnumerable<MarkedRdiScope> allScopesInMember)
		{
			_scopeCoverage.UpdateScopes(codeMember, allScopesInMember);
		}

		public void UpdateRdiScopeStartingPositions(ModelCodeMember codeMember, int lineIndex, IEnumerable<RdiScope> scopes)
		{
			_scopeStartCoverage.Update(codeMember, lineIndex, scopes);
		}

		public void UpdateRdiScopeEndingPositions(ModelCodeMember codeMember, int lineIndex, IEnumerable<RdiScope> scopes)
		{
			_scopeEndCoverage.Update(codeMember, lineIndex, scopes);
		}

		public void UpdateRdiDataPoints(ModelCodeMember codeMember, int lineIndex, IEnumerable<RdiDataPoint> points)
		{
			_dataPointCoverage.Update(codeMember, lineIndex, points);
		}

		/// <summary>
		/// This does not touch _coveringTestsByCodeMember. That cache is cleared only by
		/// InvalidateCoveringTestsByCodeMember, MapLinesInDatabase or RemoveCodeMemberFromDatabase.
		/// </summary>
		public HashSet<ModelCodeMember> MergeNewLineCoverageDataIntoDatabaseReturningChangedCodeMembers(ModelTest test, ComponentUniqueName componentUniqueName, ICoveragePointIterator<LineCoveragePoint> newCoveragePoints)
		{
			return _lineCoverage.MergeNewLineCoverageDataIntoIndexReturningChangedCodeMembers(test, componentUniqueName, newCoveragePoints);
		}

		public HashSet<ModelCodeMember> MergeNewExceptionCoverageDataIntoDatabaseReturningChangedCodeMembers(ModelTest test, ComponentUniqueName componentUniqueName, ICoveragePointIterator<ExceptionCoveragePoint> newCoveragePoints)
		{
			return _exceptionCoverage.MergeNewLineCoverageDataIntoIndexReturningChangedCodeMembers(test, componentUniqueName, newCoveragePoints);
		}

		public HashSet<ModelCodeMember> MergeNewEntryCoverageDataIntoDatabaseReturningChangedCodeMembers(ModelTest test, ComponentUniqueName componentUniqueName, ICoveragePointIterator<EntryCoveragePoint> newCoveragePoints)
		{
			return _entryCoverage.MergeNewLineCoverageDataIntoIndexReturningChangedCodeMembers(test, componentUniqueName, newCoveragePoints);
		}

		/// <summary>
		/// Removes the test from all seven indexes. RemoveTestFromLineAndExceptionIndexes, by
		/// contrast, leaves the entry and RDI indexes unchanged.
		/// </summary>
		public void RemoveTestFromDatabase(ModelTest test)
		{
			foreach (var index in _indexes)
				index.RemoveTest(test);
        }

		public void RemoveTestFromLineAndExceptionIndexes(ModelTest test)
		{
			_lineCoverage.RemoveTest(test);
			_exceptionCoverage.RemoveTest(test);
		}

		/// <summary>
		/// Clears the member from every index, the id table and the covering-test cache, so
		/// ContainsCodeMember returns false afterwards.
		/// </summary>
		public void RemoveCodeMemberFromDatabase(ModelCodeMember codeMember)
		{
			foreach (var index in _indexes)
				index.RemoveCodeMember(codeMember);

			_classMethodIdsByCodeMember.Remove(codeMember);
			_coveringTestsByCodeMember.Remove(codeMember);
		}

		public void InvalidateCoveringTestsByCodeMember(ModelCodeMember codeMember)
		{
			_coveringTestsByCodeMember.Remove(codeMember);
		}
	}
}

/*
 * Merges the coverage data of several code members in one file into a single per-line view. The
 * constructor sizes everything to the longest member's line coverage and then runs Load. Load
 * walks each member line by line and fills arrays of entry points, exception points, per-test line
 * points and the first scope starting and ending on each line. The getters read those arrays by
 * zero-based line index, and the covering-test sets are built from the database on first read and
 * cached.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public class MergedDocumentSource : ICoverageDocumentSource
    {
        /// <summary>
        /// Members are walked in this order, and that order decides which member's scope is kept
        /// for a line.
        /// </summary>
        private readonly IEnumerable<ModelCodeMember> mergedMembers;

        private CoverageDatabase coverageDatabase;

        private List<EntryCoveragePoint>[] entryPointsByLine;
        private List<ExceptionCoveragePoint>[] exceptionPointsByLine;
        /// <summary>
        /// Keyed by test, so a test covering the same line in several members gives one point whose
        /// ExecutionTime is the sum of theirs.
        /// </summary>
        private Dictionary<ModelTest, MergedLineCoveragePoint>[] linePointsByLine;

        /// <summary>
        /// Filled on the first read of CoveringTests and CoveringTestNames and never refreshed
        /// afterwards.
        /// </summary>
        private HashSet<ModelTest> coveringTests;
        private HashSet<TestName> coveringTestNames;

        private RdiScope[] scopesStartingOnLine;
        private RdiScope[] scopesEndingOnLine;

        private readonly FilePath filePath;
        private readonly int numberOfMergedLines;

        public MergedDocumentSource( IEnumerable<ModelCodeMember> codeMembersToMerge, CoverageDatabase coverageDatabase )
        {
            this.coverageDatabase = coverageDatabase;
            mergedMembers = codeMembersToMerge;
            // Max and First throw on an empty sequence, so at least one member is needed; members
            // with 40 and 55 lines give LineCount 55.
            numberOfMergedLines = mergedMembers.Max( m => coverageDatabase.GetLineCoverageForCodeMember( m ).Length );
            filePath = mergedMembers.First().FilePath;

            Load( coverageDatabase );
        }

        private void Load( CoverageDatabase database )
        {
            // All five arrays have LineCount slots, which is why the getters check the index
            // against linePointsByLine alone.
            linePointsByLine = new Dictionary<ModelTest, MergedLineCoveragePoint>[ LineCount ];
            exceptionPointsByLine = new List<ExceptionCoveragePoint>[ LineCount ];
            entryPointsByLine = new List<EntryCoveragePoint>[ LineCount ];

            scopesStartingOnLine = new RdiScope[ LineCount ];
            scopesEndingOnLine = new RdiScope[ LineCount ];

            foreach ( var mergedMember in mergedMembers )
            {
                var linePoints = database.GetLineCoverageForCodeMember( mergedMember );
                var exceptionPoints = database.GetExceptionCoverageForCodeMember( mergedMember );
                var entryPoints = database.GetEntryCoverageForCodeMember( mergedMember );

                // A member with no line coverage adds nothing, not even its exception, entry or
                // scope data.
                if ( linePoints == null )
                    continue;

                // Each member's indexes are read with the same line index as the merged arrays, up
                // to the member's own length, so a shorter member only fills the lines it has.
                for ( var i = 0; i < linePoints.Length; i++ )
                {
                    var linePointsForLine = linePoints[i];
                    // The exception and entry indexes are read at the same index, so each must be
                    // at least as long as the member's line index.
                    var exceptionPointsForLine = exceptionPoints[i];
                    var entryPointsForLine = entryPoints[i];

                    // The lookup runs only while the slot is still empty, so the first member in
                    // order with a scope on this line wins and later members' scopes are dropped.
                    if ( scopesStartingOnLine[ i ].IsNull )
                        scopesStartingOnLine[ i ] = database.GetScopesStartingOnMemberLine( mergedMember, i ).FirstOrDefault();

                    if ( scopesEndingOnLine[ i ].IsNull )
                        scopesEndingOnLine[ i ] = database.GetScopesEndingOnMemberLine( mergedMember, i ).FirstOrDefault();

                    if ( entryPointsForLine != null )
                    {
                        if ( entryPointsByLine[ i ] == null )
                            entryPointsByLine[ i ] = new List<EntryCoveragePoint>();

                        // Points are concatenated, so a line shared by two members keeps both
                        // members' entry points.
                        entryPointsByLine[ i ].AddRange( entryPointsForLine );
                    }

                    if ( exceptionPointsForLine != null )
                    {
                        if ( exceptionPointsByLine[ i ] == null )
                            exceptionPointsByLine[ i ] = new List<ExceptionCoveragePoint>();

                        exceptionPointsByLine[ i ].AddRange( exceptionPointsForLine );
                    }

                    // Lines without line points still got their scope, entry and exception data
                    // above; only the per-test merge is skipped.
                    if ( linePointsForLine == null )
                        continue;

                    var mergedLineCoveragePoints = linePointsByLine[ i ] ?? ( linePointsByLine[ i ] = new Dictionary<ModelTest, MergedLineCoveragePoint>() );

                    foreach ( var linePoint in linePointsForLine )
                    {
                        var existing = mergedLineCoveragePoints.TryGet( linePoint.Test );

                        if ( existing != null )
                            existing.ExecutionTime += linePoint.ExecutionTime;
                        else
                            mergedLineCoveragePoints[ linePoint.Test ] = new MergedLineCoveragePoint { ExecutionTime = linePoint.ExecutionTime, Test = linePoint.Test };
                    }
                }
            }
        }

        public FilePath FilePath { get { return filePath; } }
        /// <summary>
        /// Union of the tests covering any merged member, with duplicates removed by the set.
        /// </summary>
        public IEnumerable<ModelTest> CoveringTests { get { return coveringTests ?? ( coveringTests = new HashSet<ModelTest>( mergedMembers.SelectMany( coverageDatabase.GetTestsCoveringCodeMember ) ) ); } }
        public int LineCount { get { return numberOfMergedLines; } }

        public IEnumerable<IVisibleLineCoveragePoint> GetLineCoveragePoints( int lineIndex )
        {
            // An index at or past LineCount gives null, as does a line with no line points, so
            // callers get null rather than an empty sequence.
            if ( lineIndex >= linePointsByLine.Length )
                return null;

            var pointsForLine = linePointsByLine[ lineIndex ];

            if ( pointsForLine == null )
                return null;

            return pointsForLine.Values.Cast<IVisibleLineCoveragePoint>();
        }

        public IEnumerable<ExceptionCoveragePoint> GetExceptionCoveragePoints( int lineIndex )
        {
            if ( lineIndex >= linePointsByLine.Length )
                return null;

            return exceptionPointsByLine[ lineIndex ];
        }

        public IEnumerable<EntryCoveragePoint> GetEntryCoveragePoints( int lineIndex )
        {
            if ( lineIndex >= linePointsByLine.Length )
                return null;

            return entryPointsByLine[ lineIndex ];
        }

        public RdiScope GetFirstScopeStartingOnLine( int lineIndex )
        {
            // Unlike the point getters, this has no range check, so an index outside the arrays
            // throws.
            return scopesStartingOnLine[ lineIndex ];
        }

        public RdiScope GetFirstScopeEndingOnLine( int lineIndex )
        {
            return scopesEndingOnLine[ lineIndex ];
        }

        /// <summary>
        /// Built from CoveringTests, so reading it also fills that cache.
        /// </summary>
        public HashSet<TestName> CoveringTestNames => coveringTestNames ?? ( coveringTestNames = CoveringTests.Select( t => t.TestName ).ToHashSet() );
    }
}

/*
 * Builds a tree of solution, project, directory and file nodes from a snapshot's code members that
 * have line coverage, then renders it as rows of an HTML table with coverage metrics. The
 * constructor walks the snapshot's components and, for each covered code member, creates or reuses
 * directory nodes along its path relative to the project file, ending in a file node. A single
 * counter supplies each node's numeric id, which appears in row ids and in the class that ties
 * child rows to their parent. Line counts are summed up the tree lazily and cached, skipping nodes
 * on the metrics exclusion list.
 */
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.Client.Settings;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Client.Reports.HtmlReport
{
    public class CoverageReportTree
    {
        private readonly CoverageSolutionNode _rootNode;
        private IModelDataStore _dataStore;

        /// <summary>
        /// Each node object built takes the next value, so node objects in one tree never share an
        /// id; the root gets 0.
        /// </summary>
        private int _id = 0;

        public CoverageReportTree(ISnapshot snapshot, IModelDataStore dataStore, bool includeTestProjects)
        {
            _dataStore = dataStore;

            // The root is at depth 0 and has no parent, so its row gets no childNode_ class.
            _rootNode = new CoverageSolutionNode( _id++, snapshot.SolutionFilePath);

            foreach ( var component in snapshot.SnapshotComponents )
            {
                // Skipped test projects get no node, so their files add nothing to any total.
                if ( component.IsTestProject && !includeTestProjects )
                    continue;

                var projectNode = new CoverageProjectNode( _id++, _rootNode, component );
                // A project node is added even if none of its members has coverage; it then shows
                // zero totals.
                _rootNode.ChildNodes.Add(new NodeKey(projectNode), projectNode);

                // Only members of type CodeMember are considered; other member kinds never reach
                // the tree.
                foreach (var codeMember in component.Members.OfType<CodeMember>())
                    createNodeFromSourceFile(projectNode, component, codeMember);
            }
        }

        private void createNodeFromSourceFile(CoverageProjectNode projectNode, SnapshotComponent component, CodeMember codeMember)
        {
            var member = _dataStore.GetCodeMemberById(codeMember.Id);
            // A member with no line coverage entries produces no file node and no directory nodes.
            if ( _dataStore.CoverageDatabase.GetLineCoverageForCodeMember(member).Length == 0 )
                return;
                
            CoverageReportNode coverageCursorNode = projectNode;
            // For a relative directory of Models\Data this yields the segments Models and Data;
            // empty segments are dropped, so a file beside the project file has none and sits
            // directly under the project node.
            var relativeDirectory = codeMember.FilePath.Directory.MakeRelativeTo(component.ProjFilePath.Directory)
                .Split('\\')
                .Where(d => ! d.IsEmptyOrNull());

            // Starts at 2 because the solution is depth 0 and the project depth 1.
            int relativeDirectoryDepth = 2;

            // Accumulates the path from the project down, e.g. Models then Models\Data, which the
            // directory node uses as its exclusion key.
            var directoryName = new StringBuilder();
            
            foreach ( var directory in relativeDirectory )
            {                
                directoryName.Append( directory );

                // The returned node becomes the cursor, so the next segment is created beneath it.
                coverageCursorNode = coverageCursorNode.EnsureChildNodeExists(
                    new CoverageDirectoryNode(_id++, coverageCursorNode, relativeDirectoryDepth, directory, directoryName.ToString(), component));

                relativeDirectoryDepth++;
                // The separator is appended after the node is built, so the path passed in never
                // ends with a backslash.
                directoryName.Append( "\\" );
            }

            // The file node's depth is one past the last directory, e.g. 4 under Models\Data.
            coverageCursorNode.EnsureChildNodeExists(
                new CoverageFileNode(_id++, coverageCursorNode, relativeDirectoryDepth, codeMember.FilePath.GetFileName(), new CodeMemberMetrics(member, null, _dataStore.CoverageDatabase), codeMember.Id));
        }

        /// <summary>
        /// Writes a header row, then the root writes its own row and recursively all descendants,
        /// so rows come out depth first.
        /// </summary>
        public string GetHtmlContent()
        {
            var builder = new StringBuilder();
            builder.AppendLine("<table cellspacing='0' cellpadding='0'>");
            builder.AppendLine("  <tr class='headerRow'>");
            builder.AppendLine("    <td></td>");
            builder.AppendLine("    <td>Code Coverage %</td>");
            builder.AppendLine("    <td>Compiled Lines</td>");
            builder.AppendLine("    <td>Covered Lines</td>");
            builder.AppendLine("    <td>Uncovered Lines</td>");
            builder.AppendLine("    <td>Code Lines</td>");
            builder.AppendLine("  </tr>");

            _rootNode.Write(builder);

            builder.AppendLine("</table>");
            return builder.ToString();
        }

        /// <summary>
        /// Reading this sums and caches every non-excluded branch below the root on first use.
        /// </summary>
        public int GetSolutionCompiledLines()
        {
            return _rootNode.CompiledLines;
        }

        public int GetSolutionCoveredLines()
        {
            return _rootNode.CoveredLines;
        }

        /// <summary>
        /// Nodes whose line counts are sums over non-excluded children; file nodes override the
        /// counts with their own metrics.
        /// </summary>
        abstract class CoverageReportNode : ReportTreeNode
        {
            public CoverageReportNode(CoverageReportNode parentNode, int numericId, int depth)
            {
                _numericId = numericId;
                _depth = depth;
                ParentNode = parentNode;
            }

            public CoverageReportNode ParentNode { get; private set; }

            /// <summary>
            /// Null means not yet computed; once set, the value is returned on every later read and
            /// never recalculated.
            /// </summary>
            private int? _coveredLines;
            private int? _codeLines;
            private int? _compiledLines;
            private int? _uncoveredLines;
            private int _depth;
            private int _numericId;
            private bool? _isExcludedFromAggregation;

            public virtual void Write(StringBuilder builder)
            {
                // The row id Node_N and the class childNode_P, with P the parent's id, let each
                // row be matched to its parent's children.
                builder.AppendLine( "<tr id='Node_" + _numericId + "' class='childRow " + GetStructuralClasses() + " " + GetRowClass() + "'>");
                // Indents 15 pixels per level: depth 2 gives (3 * 15) + 5 = 50px padding and a
                // background position of 35px.
                var paddingLeft = ((_depth + 1) * 15) + 5;
                builder.AppendLine("  <td class='nameCell' style='padding-left:" + paddingLeft+ "px;background-position:" + (paddingLeft - 15) + "px 6px'><img src='HtmlReportData/" + GetNodeIcon() + "' />" + SequenceName + "</td>");
                // CoveragePercent is a fraction, so the P format shows 0.75 as a percentage; an
                // empty cell means there were no covered or uncovered lines.
                builder.AppendLine("  <td class='coveragePercentCell' style='color:#" + getCoveragePercentageColor(CoveragePercent) + "'>" + ( CoveragePercent == null ? "" : CoveragePercent.Value.ToString("P")) + "</td>");
                builder.AppendLine("  <td class='metricCell'>" + CompiledLines.ToString("n0") + "</td>");
                builder.AppendLine("  <td class='metricCell'>" + CoveredLines.ToString("n0") + "</td>");
                builder.AppendLine("  <td class='metricCell'>" + UncoveredLines.ToString("n0") + "</td>");
                builder.AppendLine("  <td class='metricCell'>" + CodeLines.ToString("n0") + "</td>");
                builder.AppendLine("</tr>");

                WriteChildNodes(builder);
            }

            public virtual string GetStructuralClasses()
            {
                // The excluded class is written even though the row is still shown.
                var excludedClass = IsExcludedFromAggregation ? "excluded " : "";

                if ( ParentNode != null )
                    return excludedClass + "childNode_" + ParentNode._numericId;

                return excludedClass;
            }

            private string getCoveragePercentageColor(decimal? coveragePercent)
            {
                if ( coveragePercent == null )
                    return "000000";

                // Excluded rows are grey, whatever their percentage.
                if ( IsExcludedFromAggregation )
                    return "909090";

                const byte red = 255;
                const byte green = 0;

                // Blue grows with coverage while red stays 255: 50% gives 70, and one third gives
                // 46.66, truncated to 46 by the cast.
                byte blue = (byte) (coveragePercent.Value * 140);
                return new LightweightColor(red, green, blue, 0).ToHex();
            }

            protected void WriteChildNodes(StringBuilder builder)
            {
                // Children are written in SequenceName order, not in the order they were added.
                foreach ( var node in ChildNodes.Values.OrderBy( n => n.SequenceName ) )
                    ((CoverageReportNode) node).Write(builder);
            }

            public bool IsExcludedFromAggregation
            {
                get
                {
                    // Computed once per node and cached, since each check reads the client
                    // settings.
                    if (_isExcludedFromAggregation == null)
                        _isExcludedFromAggregation = CheckIsExcludedFromAggregation();
                    return _isExcludedFromAggregation.Value;
                }
            }

            protected abstract string GetRowClass();
            protected abstract string GetNodeIcon();
            protected abstract bool CheckIsExcludedFromAggregation();

            private IEnumerable<CoverageReportNode> getAggregatableChildNodes()
            {
                // Excluded children are left out of the sums here but are still written as rows.
                return ChildNodes.Values.Cast<CoverageReportNode>().Where(n => !n.IsExcludedFromAggregation);
            }

            /// <summary>
            /// Each total is cached after its first read, so it is fixed from then on.
            /// </summary>
            public virtual int CoveredLines => _coveredLines ?? (int) ( _coveredLines = getAggregatableChildNodes().Sum( n => n.CoveredLines ));
            public virtual int CodeLines => _codeLines ?? (int) ( _codeLines = getAggregatableChildNodes().Sum( n => n.CodeLines ));
            public virtual int CompiledLines => _compiledLines ?? (int) ( _compiledLines = getAggregatableChildNodes().Sum( n => n.CompiledLines ));
            public virtual int UncoveredLines => _uncoveredLines ?? (int) ( _uncoveredLines = getAggregatableChildNodes().Sum( n => n.UncoveredLines ));
            /// <summary>
            /// Covered over covered plus uncovered, e.g. 30 and 10 give 0.75; null when both are
            /// zero, including a folder whose children are all excluded.
            /// </summary>
            public decimal? CoveragePercent => UncoveredLines == 0 && CoveredLines == 0 ? null : (decimal?) CoveredLines/(CoveredLines + UncoveredLines);
        }

        class CoverageSolutionNode : CoverageReportNode
        {
            private FilePath _solutionFilePath;

            public CoverageSolutionNode(int numericId, FilePath solutionFilePath)
                : base(null, numericId, 0)
            {
                _solutionFilePath = solutionFilePath;
            }

            /// <summary>
            /// The root's unique id is an empty string.
            /// </summary>
            public override string UniqueId => string.Empty;

            protected override string GetRowClass()
            {
                return "solutionRow expanded";
            }

            protected override string GetNodeIcon()
            {
                return "box.png";
            }

            protected override bool CheckIsExcludedFromAggregation()
            {
                // The root can never be excluded, so its totals always include every non-excluded
                // project.
                return false;
            }

            public override string SequenceName => _solutionFilePath.GetExtensionlessFileName();
        }

        class CoverageProjectNode : CoverageReportNode
        {
            private SnapshotComponent _component;

            public CoverageProjectNode(int numericId, CoverageReportNode parentNode, SnapshotComponent component)
                : base(parentNode, numericId, 1)
            {
                _component = component;
            }

            public override string UniqueId => _component.UniqueName.ToString();

            protected override string GetRowClass()
            {
                return "projectRow collapsed";
            }

            protected override string GetNodeIcon()
            {
                return "cog.png";
            }

            protected override bool CheckIsExcludedFromAggregation()
            {
                var exclusions = ServiceLocator.Get<ClientSettings>().MetricsExclusionList.Get<MetricsExclusions>();
                // Projects are matched on their unique name alone.
                return exclusions.Contains(_component.UniqueName.ToString());
            }

            public override string SequenceName => _component.DteName;
        }

        class CoverageDirectoryNode : CoverageReportNode
        {
            private string _directoryName;
            private SnapshotComponent _component;
            private string _pathRelativeToProject;

            public CoverageDirectoryNode(int numericId, CoverageReportNode parentNode, int depth, string directoryName, string pathRelativeToProject, SnapshotComponent component)
                : base(parentNode, numericId, depth)
            {
                _pathRelativeToProject = pathRelativeToProject;
                _directoryName = directoryName;
                _component = component;
            }

            public override string UniqueId => _directoryName;

            protected override string GetRowClass()
            {
                return "directoryRow collapsed";
            }

            protected override string GetNodeIcon()
            {
                return "folder.png";
            }

            protected override bool CheckIsExcludedFromAggregation()
            {
                var exclusions = ServiceLocator.Get<ClientSettings>().MetricsExclusionList.Get<MetricsExclusions>();
                // Directories are matched on the project's unique name, a backslash and the path
                // below the project, e.g. the unique name followed by \Models\Data.
                return exclusions.Contains(_component.UniqueName + @"\" + _pathRelativeToProject);
            }

            public override string SequenceName => _directoryName;
        }

        class CoverageFileNode : CoverageReportNode
        {
            private Guid _id;
            private string _fileName;
            private CodeMemberMetrics _metrics;
            private MemberId _memberId;

            public CoverageFileNode(int numericId, CoverageReportNode parentNode, int depth, string fileName, CodeMemberMetrics metrics, MemberId memberId)
                : base(parentNode, numericId, depth)
            {
                _memberId = memberId;
                _metrics = metrics;
                _fileName = fileName;
                // A fresh Guid on each construction, so a file's UniqueId differs between trees
                // built from the same snapshot.
                _id = Guid.NewGuid();
            }

            protected override string GetRowClass()
            {
                return "fileRow";
            }

            protected override string GetNodeIcon()
            {
                return "document.png";
            }

            protected override bool CheckIsExcludedFromAggregation()
            {
                var exclusions = ServiceLocator.Get<ClientSettings>().MetricsExclusionList.Get<MetricsExclusions>();
                // Files are matched on the string form of their member id.
                return exclusions.Contains(_memberId.ToString());
            }

            /// <summary>
            /// Leaf counts come straight from the member's metrics and are neither summed nor
            /// cached here.
            /// </summary>
            public override int CoveredLines => _metrics.CoveredLines;
            public override int UncoveredLines => _metrics.UncoveredLines;
            public override int CodeLines => _metrics.CodeLines;
            public override int CompiledLines => _metrics.CompiledLines;

            public override string UniqueId => _id.ToString();

            public override string SequenceName => _fileName;
        }
    }
}

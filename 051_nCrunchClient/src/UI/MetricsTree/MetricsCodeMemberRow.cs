/*
 * Wraps one model code member as a leaf row of the metrics tree and fills its line counts and
 * coverage from a CodeMemberMetrics snapshot. TryCalculateMetrics builds a fresh snapshot from the
 * member, the filter's target tests and the coverage database. It stores that snapshot only when
 * it differs from the current one, and the overridden properties then read it. Double-clicking
 * publishes a request to open the member's file.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.MetricsTree
{
    [System.Serializable]
    public class MetricsCodeMemberRow : MetricsTreeRow
    {
        /// <summary>
        /// The member id and file path are copied into plain fields at construction, so Id,
        /// GetContextualObject and DoubleClick read these rather than the non-serialized model
        /// member.
        /// </summary>
        private readonly MemberId _codeMemberId;
        private readonly FilePath _codeMemberFilePath;

        [System.NonSerialized]
        private ModelCodeMember _codeMember;
        /// <summary>
        /// Last stored snapshot; every overridden line-count and percentage property below reads
        /// from it.
        /// </summary>
        private CodeMemberMetrics _metrics;

        /// <summary>
        /// The id passed to the base constructor is checked against the metrics exclusion list, so
        /// callers pass the member id string that Id also returns.
        /// </summary>
        public MetricsCodeMemberRow(string id, ModelCodeMember codeMember) : base(id)
        {
            _codeMember = codeMember;
            _codeMemberId = codeMember.Id;
            _codeMemberFilePath = codeMember.FilePath;

            // Image index 4 is the one this code gives to code member rows; solution, component,
            // directory and test-project rows use 0 to 3.
            PrimaryImageIndex = 4;
            Name = codeMember.FilePath.GetFileName();
        }

        /// <summary>
        /// Leaf version of the recursive calculation: it has no children to sum and takes its
        /// numbers straight from a new CodeMemberMetrics.
        /// </summary>
        public override bool TryCalculateMetrics(TreeGridRowCollection rows, HashSet<TestName> testsTargetedByFilter, CoverageDatabase coverageDatabase)
        {
            // A false result tells the parent row to stop its own calculation, because this row is
            // no longer in the live collection.
            if (rows != null && rows.GetRowById(Id) == null)
                return false;

            var metrics = new CodeMemberMetrics(_codeMember, testsTargetedByFilter, coverageDatabase);

            // The snapshot is swapped only on a difference, so an unchanged member causes no row
            // update.
            if (!_metrics.IsMatching(metrics))
            {
                // With no collection there is nothing to notify, so the field is assigned
                // directly. Otherwise the assignment runs inside UpdateRow.
                if (rows == null)
                    _metrics = metrics;
                else
                {
                    rows.UpdateRow(this, () =>
                    {
                        _metrics = metrics;
                    });
                }
            }

            return true;
        }

        public override object GetContextualObject() =>
            _codeMemberId;

        public override void DoubleClick()
        {
            EventRouter.Publish(new JumpToDocumentRequestedEvent(_codeMemberFilePath));
        }

        public override string Id => _codeMemberId.ToString();
        public override int CodeLines => _metrics.CodeLines;
        public override int CompiledLines => _metrics.CompiledLines;
        public override int CoveredLines => _metrics.CoveredLines;
        public override int UncoveredLines => _metrics.UncoveredLines;
        public override decimal? CodeCoveragePercentage => _metrics.CodeCoveragePercentage;
    }
}

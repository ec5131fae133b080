/*
 * Base row of the metrics tree that rolls line counts and coverage up from descendant code-member
 * rows. CalculateMetrics works bottom-up. It first computes every child, then sums the compiled,
 * covered and code lines of included MetricsCodeMemberRow descendants. It then derives excluded
 * and uncovered lines from the total over all descendants. AddToList flattens a subtree, and an
 * optional condition prunes whole branches, which is how excluded rows drop out of aggregation.
 */
using System;
using System.Collections.Generic;
using nCrunch.Core.Configuration;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsTreeRow : TreeGridRow
    {
        /// <summary>
        /// Lazily filled cache of the snapshot config's exclusion lookup for this row's Id, so a
        /// config change only shows in rows built afterwards.
        /// </summary>
        private bool? _isExcludedFromAggregation;
        private int _codeLines;
        private int _compiledLines;
        private int _coveredLines;
        private int _uncoveredLines;
        private int _excludedLines;
        private decimal? _codeCoveragePercentage;
        protected ISnapshotConfig _snapshotConfig;

        public MetricsTreeRow(string id, ISnapshotConfig snapshotConfig) : base(id)
        {
            _snapshotConfig = snapshotConfig;
        }

        public virtual void DoubleClick()
        {
        }

        public virtual object GetContextualObject()
        {
            return null;
        }

        [DisplayAsString(400, 0)]
        public string Name { get; protected set; }

        /// <summary>
        /// A rounded fraction from 0 to 1, not a 0 to 100 value, and null while no included
        /// compiled lines exist.
        /// </summary>
        [DisplayAsString(200, 1, "P")]
        [Title("Code Coverage %")]
        public virtual decimal? CodeCoveragePercentage
        {
            get { return _codeCoveragePercentage; }
        }

        [DisplayAsString(200, 2, "n0")]
        [Title("Compiled Lines")]
        public virtual int CompiledLines
        {
            get { return _compiledLines; }
        }

        [Title("Covered Lines")]
        [DisplayAsString(200, 3, "n0")]
        public virtual int CoveredLines
        {
            get { return _coveredLines; }
        }

        [Title("Uncovered Lines")]
        [DisplayAsString(200, 4, "n0")]
        public virtual int UncoveredLines
        {
            get { return _uncoveredLines; }
        }

        [Title("Code Lines")]
        [DisplayAsString(200, 5, "n0")]
        public virtual int CodeLines
        {
            get { return _codeLines; }
        }

        [Title("Excluded Lines")]
        [DisplayAsString(200, 6, "n0")]
        public virtual int ExcludedLines
        {
            get { return _excludedLines; }
        }

        [Title("Is Excluded From Aggregation")]
        [InvisibleByDefault]
        [DisplayAsString(300, 7)]
        public bool IsExcludedFromAggregation
        {
            get
            {
                // The lookup uses Id, so a subclass that overrides Id, such as the solution row,
                // is checked under that overriding value.
                if (!_isExcludedFromAggregation.HasValue)
                    _isExcludedFromAggregation = _snapshotConfig.HasMetricExclusion(Id);

                return _isExcludedFromAggregation.Value;
            }
        }

        /// <summary>
        /// Children are computed first so that each descendant row holds its own totals before this
        /// row reads them.
        /// </summary>
        public void CalculateMetrics()
        {
            for (int i = 0; i < ChildRows.Count; i++)
                ((MetricsTreeRow)ChildRows[i]).CalculateMetrics();

            CalculateIncludedMetrics();
            CalculateExcludedMetrics();
        }

        private void CalculateExcludedMetrics()
        {
            // All descendants are collected here with no exclusion filter, so this total counts
            // excluded code members too.
            var allRows = new List<MetricsTreeRow>();
            for (int i = 0; i < ChildRows.Count; i++)
                ((MetricsTreeRow)ChildRows[i]).AddToList(allRows);

            int totalCompiledLines = 0;
            foreach (var row in allRows)
            {
                if (row is MetricsCodeMemberRow)
                    totalCompiledLines += row.CompiledLines;
            }

            // For example, with 15 compiled lines across all code members and 10 of them included,
            // excluded is 5, and with 8 covered, uncovered is 2.
            _excludedLines = totalCompiledLines - _compiledLines;
            _uncoveredLines = _compiledLines - _coveredLines;
        }

        private void CalculateIncludedMetrics()
        {
            var includedRows = new List<MetricsTreeRow>();
            // An excluded row fails this test, so it and its whole subtree are left out, even if
            // rows beneath it are not excluded.
            Func<MetricsTreeRow, bool> isIncluded = row => !row.IsExcludedFromAggregation;
            for (int i = 0; i < ChildRows.Count; i++)
                ((MetricsTreeRow)ChildRows[i]).AddToList(includedRows, isIncluded);

            foreach (var row in includedRows)
            {
                // Only code-member rows add lines, which keeps directory and component rows from
                // being counted twice on top of their members.
                if (row is MetricsCodeMemberRow)
                {
                    _compiledLines += row.CompiledLines;
                    _coveredLines += row.CoveredLines;
                    _codeLines += row.CodeLines;
                }
            }

            if (_compiledLines > 0)
            {
                // Four decimal places keep the fraction at whole hundredths of a percent, so 2
                // covered of 3 compiled gives 0.6667.
                decimal coverage = Math.Round((decimal)_coveredLines / _compiledLines, 4);
                if (!_codeCoveragePercentage.HasValue)
                {
                    _codeCoveragePercentage = coverage;
                    return;
                }

                _codeCoveragePercentage += coverage;
            }
        }

        /// <summary>
        /// With no condition, this adds the row and every descendant in pre-order. With a
        /// condition, a failing row adds nothing from its subtree.
        /// </summary>
        public void AddToList(IList<MetricsTreeRow> treeNodes, Func<MetricsTreeRow, bool> traversalCondition = null)
        {
            if (traversalCondition == null)
            {
                treeNodes.Add(this);
                for (int i = 0; i < ChildRows.Count; i++)
                    ((MetricsTreeRow)ChildRows[i]).AddToList(treeNodes);

                return;
            }

            if (!traversalCondition(this))
                return;

            treeNodes.Add(this);
            for (int i = 0; i < ChildRows.Count; i++)
            {
                var child = (MetricsTreeRow)ChildRows[i];
                // Each child is tested before recursing, and the recursive call tests it again
                // before adding itself.
                if (traversalCondition(child))
                    child.AddToList(treeNodes, traversalCondition);
            }
        }
    }
}

/*
 * Base row of the metrics tree, holding the displayed line counts and coverage percentage for a
 * node. TryCalculateMetrics recurses through child rows first and sums their counts. Children
 * excluded from aggregation add only to the excluded total. The stored values change only when a
 * new total differs, and through the row collection when one is given. Each row learns at
 * construction whether its id is on the exclusion list in client settings.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.MetricsTree
{
    [System.Serializable]
    public class MetricsTreeRow : TreeGridRow
    {
        /// <summary>
        /// Read once in the constructor, so a later change to the exclusion list affects only rows
        /// built afterwards.
        /// </summary>
        private bool _isExcludedFromAggregation;

        private int _codeLines;
        private int _compiledLines;
        private int _coveredLines;
        private int _uncoveredLines;
        private int _excludedLines;
        private decimal? _codeCoveragePercentage;

        /// <summary>
        /// The id must already be final here, because it is the key looked up in
        /// ClientSettings.MetricsExclusionList.
        /// </summary>
        public MetricsTreeRow(string id)
            : base(id)
        {
            _isExcludedFromAggregation = ServiceLocator.Get<ClientSettings>()
                .MetricsExclusionList
                .Get()
                .Contains(id);
        }

        public virtual void DoubleClick()
        {
        }

        public virtual object GetContextualObject()
        {
            return null;
        }

        [DisplayAsString(width: 400, columnSlot: 0)]
        public string Name { get; protected set; }
        
        /// <summary>
        /// The stored value is a fraction rounded to four places, and the "P" format shows it as a
        /// percentage.
        /// </summary>
        [Title("Code Coverage %"), DisplayAsString(width: 200, columnSlot: 1, format: "P")]
        public virtual decimal? CodeCoveragePercentage => _codeCoveragePercentage;

        [Title("Compiled Lines"), DisplayAsString(width: 200, columnSlot: 2, format: "n0")]
        public virtual int CompiledLines => _compiledLines;

        [Title("Covered Lines"), DisplayAsString(width: 200, columnSlot: 3, format: "n0")]
        public virtual int CoveredLines => _coveredLines;

        [Title("Uncovered Lines"), DisplayAsString(width: 200, columnSlot: 4, format: "n0")]
        public virtual int UncoveredLines => _uncoveredLines;

        [Title("Code Lines"), DisplayAsString(width: 200, columnSlot: 5, format: "n0")]
        public virtual int CodeLines => _codeLines;

        [Title("Excluded Lines"), DisplayAsString(width: 200, columnSlot: 6, format: "n0")]
        public virtual int ExcludedLines => _excludedLines;

        [Title("Is Excluded From Aggregation"), DisplayAsString(width: 300, columnSlot: 7), InvisibleByDefault]
        public bool IsExcludedFromAggregation => _isExcludedFromAggregation;

        /// <summary>
        /// Returns false as soon as this row or any descendant is missing from the collection,
        /// leaving every value from that point up the tree unchanged. A null rows skips the
        /// presence check and assigns values directly.
        /// </summary>
        public virtual bool TryCalculateMetrics(TreeGridRowCollection rows, HashSet<TestName> testsTargetedByFilter, CoverageDatabase coverageDatabase)
        {
            if (rows != null && rows.GetRowById(Id) == null)
                return false;

            var compiledLines = 0;
            var coveredLines = 0;
            var codeLines = 0;
            var excludedLines = 0;
            var uncoveredLines = 0;

            decimal? codeCoveragePercentage = null;

            for (var i = 0; i < ChildRows.Count; i++)
            {
                // The cast requires every child in a metrics tree to be a MetricsTreeRow.
                var child = (MetricsTreeRow)ChildRows[i];

                if (!child.TryCalculateMetrics(rows, testsTargetedByFilter, coverageDatabase))
                    return false;

                // Example: an excluded child with 40 compiled lines and 5 excluded lines adds 45
                // to excludedLines and nothing to any other total.
                if (child.IsExcludedFromAggregation)
                {
                    excludedLines += child.ExcludedLines + child.CompiledLines;
                    continue;
                }

                excludedLines += child.ExcludedLines;

                compiledLines += child.CompiledLines;
                coveredLines += child.CoveredLines;
                codeLines += child.CodeLines;
                uncoveredLines += child.UncoveredLines;
            }

            // Example: 2 covered of 3 compiled lines gives 0.6667, shown as about 66.67%. With
            // zero compiled lines the percentage stays null rather than dividing by zero.
            if (compiledLines > 0)
                codeCoveragePercentage = Math.Round((decimal)coveredLines / compiledLines, 4);

            // Comparing every value first means an unchanged row triggers no UpdateRow call.
            if (_compiledLines != compiledLines ||
                _coveredLines != coveredLines ||
                _codeLines != codeLines ||
                _excludedLines != excludedLines ||
                _uncoveredLines != uncoveredLines ||
                _codeCoveragePercentage != codeCoveragePercentage)
            {
                // One delegate holds all six assignments so the values change together, either
                // directly or through UpdateRow.
                Action update = () =>
                {
                    _compiledLines = compiledLines;
                    _coveredLines = coveredLines;
                    _codeLines = codeLines;
                    _excludedLines = excludedLines;
                    _uncoveredLines = uncoveredLines;
                    _codeCoveragePercentage = codeCoveragePercentage;
                };

                if (rows == null)
                    update();
                else
                    rows.UpdateRow(this, update);
            }

            return true;
        }
    }
}

/*
 * Tree node for one source file, named by its file name, that works out its line metrics once at
 * construction from the member's per-line coverage array. A null entry is a line with no compiled
 * code. A non-null entry counts as compiled, and as covered when it lists any test ids. The
 * overridden properties only return the stored results, and a double-click opens the file.
 */
using System.IO;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsCodeMemberNode : MetricsTreeNode
    {
        private readonly UICodeMember _codeMember;
        private int _codeLines;
        private int _compiledLines;
        private int _coveredLines;
        private int _uncoveredLines;
        private decimal? _codeCoveragePercentage;

        public MetricsCodeMemberNode(ISnapshotConfig snapshotConfig, UICodeMember codeMember)
            : base(snapshotConfig)
        {
            _codeMember = codeMember;
            this.ImageIndex = 3;
            Name = Path.GetFileName(codeMember.FilePath);

            // Without coverage data every count stays zero and the percentage stays null.
            if (codeMember.CodeCoverage == null)
                return;

            CalculateMetrics(codeMember);
        }

        public override object GetContextualObject()
        {
            return _codeMember;
        }

        public override void DoubleClick()
        {
            ServiceLocator.Get<IAutomationIntegrator>().JumpToDocument(_codeMember.FilePath);
        }

        public override string Id
        {
            get
            {
                return _codeMember.Id;
            }
        }

        public override int CodeLines
        {
            get
            {
                return _codeLines;
            }
        }

        public override int CompiledLines
        {
            get { return _compiledLines; }
        }

        public override int CoveredLines
        {
            get
            {
                return _coveredLines;
            }
        }

        public override int UncoveredLines
        {
            get
            {
                return _uncoveredLines;
            }
        }

        public override decimal? CodeCoveragePercentage
        {
            get
            {
                return _codeCoveragePercentage;
            }
        }

        private void CalculateMetrics(UICodeMember codeMember)
        {
            _codeLines = codeMember.CodeCoverage.Length;

            var compiled = 0;
            var covered = 0;
            var codeCoverageLines = codeMember.CodeCoverage;

            // Code lines count every array slot, including null ones. Example: 10 slots, 6
            // non-null, 4 of them with tests, gives code 10, compiled 6, covered 4 and uncovered
            // 2.
            for (var i = 0; i < codeCoverageLines.Length; i++)
            {
                var lineCoverage = codeCoverageLines[i];
                
                if (lineCoverage == null)
                    continue;
                
                compiled++;
                
                if (lineCoverage.TestIdsCovered.Any())
                    covered++;
            }

            _compiledLines = compiled;
            _coveredLines = covered;
            _uncoveredLines = _compiledLines - _coveredLines;

            // The result is a fraction from 0 to 1 rounded to four decimals, not a value from 0 to
            // 100: 4/6 gives 0.6667. With no compiled lines the result is null, which also avoids
            // dividing by zero.
            _codeCoveragePercentage = compiled == 0 ? (decimal?)null : decimal.Round((decimal) covered/compiled, 4);
        }
    }
}

using System;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    /// <summary>
    /// One test in the coverage popup's test list: its name, result and the time it spent on the
    /// line.
    /// </summary>
    [Serializable]
    public class CoveragePopupTest : TreeGridRow
    {
        private readonly SimplifiedTestWithExecutionTime _test;

        public CoveragePopupTest(SimplifiedTestWithExecutionTime test) : base(test.Test.TestName.ToString())
        {
            _test = test;
        }

        public SimplifiedTest Test => _test.Test;

        public bool RanSuccessfully => _test.Test.IsPass;

        public override int PrimaryImageIndex => -1;

        [DisplayAsString(300, 1), Title("Test")]
        public FormattedText Name => _test.Test.DisplayName;

        [DisplayAsString(60, 2), Title("Status")]
        public ModelTestStatus Status => _test.Test.Status;

        /// <summary>
        /// Empty when no time was recorded for the test on this line.
        /// </summary>
        [DisplayAsString(80, 3), Title("Execution Time")]
        public string ExecutionTime => _test.NoExecutionTime ? string.Empty : _test.ExecutionTime + " ms";
    }
}

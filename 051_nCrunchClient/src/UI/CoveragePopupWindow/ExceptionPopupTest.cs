using System;
using nCrunch.Client.Model;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.CoveragePopupWindow
{
    /// <summary>
    /// A test listed in the exception popup, with the exceptions thrown in its last run.
    /// </summary>
    [Serializable]
    public class ExceptionPopupTest
    {
        private readonly SimplifiedTest _test;
        private readonly ParsedException[] _exceptions;

        private ExceptionPopupTest()
        {
        }

        public ExceptionPopupTest(SimplifiedTest test, ParsedException[] exceptions)
        {
            _test = test;
            _exceptions = exceptions;
        }

        public SimplifiedTest Test => _test;

        public ParsedException[] Exceptions => _exceptions;
    }
}

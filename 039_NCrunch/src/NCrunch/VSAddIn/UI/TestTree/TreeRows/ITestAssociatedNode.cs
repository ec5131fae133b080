/*
 * Exposes a tree row's UI test status, pinned flag and test name.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    public interface ITestAssociatedNode
    {
        UITestStatus TestStatus { get; }
        bool IsPinned { get; }
        TestName TestName { get; }
    }
}

/*
 * An embedded link that, when selected, brings the Tests window forward, focuses the named test in
 * it, and then queues a core action that pins that test in the navigation marks.
 */
using nCrunch.Common;
using NCrunch.VSAddIn.HighlightExecution;
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks
{
    public class NavigateToTestLink : IStaticLink
    {
        private readonly TestName m_testName;

        public NavigateToTestLink(TestName testName)
        {
            m_testName = testName;
        }

        public string GetLinkText()
        {
            return "Select this test in the tree and open navigation marks";
        }

        public void SelectLink()
        {
            TestsWindow.ShowAndFocus();
            TestsWindow.FocusOnTest(m_testName);
            // Pinning runs later through the core action queue rather than inline, and the test is
            // looked up again by name when that action runs.
            QueuedActionHandler.QueueCoreAction(SelectTestInNavigation, false);
        }

        public bool IsSameAs(IStaticLink linkData)
        {
            if (!(linkData is NavigateToTestLink))
                return false;
            return ((NavigateToTestLink)linkData).m_testName == m_testName;
        }

        private void SelectTestInNavigation()
        {
            var pinner = new UITestPinner();
            // If the store no longer holds a test with this name, nothing is pinned.
            var test = ServiceLocator.Get<IUIDataStore>().GetTest(m_testName);
            if (test != null)
                pinner.PinTests(new UITest[] { test });
        }

    }
}

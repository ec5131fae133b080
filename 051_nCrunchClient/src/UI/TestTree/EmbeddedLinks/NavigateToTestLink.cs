/*
 * A serialisable link that asks the UI to focus on one test and then pins that test inside the
 * engine. Two links are equal when their test names are equal.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.TestTree.EmbeddedLinks
{
    [Serializable]
    public class NavigateToTestLink : IStaticLink
    {
	    private readonly TestName _testName;

	    public NavigateToTestLink(TestName testName)
	    {
		    _testName = testName;
	    }

	    public string GetLinkText() => "(Click to pin this test and show its details in the Tests Window)";

        public void SelectLink()
        {
	        // The focus request is published straight away; the pinning runs later, on the engine
	        // side.
	        EventRouter.Publish(new FocusOnTestRequestedEvent(_testName));

            // The lambda captures this local copy of the test name instead of reading the field
            // later.
            var testName = _testName;
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var pinner = new ModelTestPinner();

                var test = ServiceLocator.Get<IModelDataStore>().GetTest(testName);
                // If the data store no longer has the test, nothing is pinned.
                if (test != null)
                    pinner.PinTests(new[] { test });
            });
        }

        public bool IsSameAs(IStaticLink linkData)
        {
	        if (!(linkData is NavigateToTestLink))
				return false;

			var navigateToTestLink = (NavigateToTestLink)linkData;

			return navigateToTestLink._testName == _testName;
		}
	}
}

/*
 * Counts the projects whose builds are failing and turns those counts into a status message. The
 * constructor takes one pass over every component in the data store and sorts each failure as
 * either current or recent. Both counts are fixed once built. The status and query methods only
 * read them.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.Client.UI.EngineState
{
    public class BuildFailureCount
    {
        public BuildFailureCount(IModelDataStore dataStore)
        {
            var countOfComponentsWithCurrentlyFailingBuild = 0;
            var countOfComponentsWithRecentlyFailingBuild = 0;

            var components = dataStore.GetAllComponents();
            foreach (var component in components)
            {
                // Load errors on the component's snapshot count as a current failure, whatever the
                // build flags say.
                if (component.SnapshotComponent.LoadErrors.Any())
                    countOfComponentsWithCurrentlyFailingBuild++;
                else
                {
                    if (component.HasFailedBuild)
                    {
                        // A failed build on a component that is out of date counts as recent. One
                        // that is still up to date counts as current. A component with no load
                        // errors and no failed build adds to neither count.
                        if (component.IsOutOfDate)
                            countOfComponentsWithRecentlyFailingBuild++;
                        else
                            countOfComponentsWithCurrentlyFailingBuild++;
                    }
                }
            }

            CountOfComponentsWithCurrentlyFailingBuild = countOfComponentsWithCurrentlyFailingBuild;
            CountOfComponentsWithRecentlyFailingBuild = countOfComponentsWithRecentlyFailingBuild;
        }

        public int CountOfComponentsWithCurrentlyFailingBuild { get; private set; }
        public int CountOfComponentsWithRecentlyFailingBuild { get; private set; }

        public int CountOfAllBuildFailures => CountOfComponentsWithRecentlyFailingBuild + CountOfComponentsWithCurrentlyFailingBuild;

        public string? GetStatusString()
        {
            // Each part is null when its count is zero. The verb helper is picked by whether the
            // count is above one. For example, 3 current failures gives "3 project", the helper's
            // text, then "failing to build".
            var cur = CountOfComponentsWithCurrentlyFailingBuild > 0 ? CountOfComponentsWithCurrentlyFailingBuild + " project" + StringHelper.GetSeperatingVerb(CountOfComponentsWithCurrentlyFailingBuild > 1) + "failing to build" : null;
            var rec = CountOfComponentsWithRecentlyFailingBuild > 0 ? CountOfComponentsWithRecentlyFailingBuild + " project" + StringHelper.GetPastTenseSeperatingVerb(CountOfComponentsWithRecentlyFailingBuild > 1) + "failing to build" : null;
            // Returns null when both counts are zero, one part alone when only one count is
            // nonzero, and both parts joined by a comma with the current part first.
            return cur == null ? rec : (rec == null ? cur : cur + ", " + rec);
        }

        public bool BuildHasRecentlyFailed()
        {
            return CountOfComponentsWithRecentlyFailingBuild > 0;
        }
    }
}

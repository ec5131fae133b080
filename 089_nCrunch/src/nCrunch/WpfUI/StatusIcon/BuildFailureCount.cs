/*
 * Counts, from the UI data store, how many components have a build failure and splits them into
 * current and recent failures for the status icon. All counting happens once in the constructor.
 * The properties and the status string only read the stored totals, so a new instance is needed to
 * reflect later changes.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.WpfUI.StatusIcon
{
    public class BuildFailureCount
    {
        private int countOfComponentsWithCurrentlyFailingBuild;
        private int countOfComponentsWithRecentlyFailingBuild;

        public BuildFailureCount(IUIDataStore dataStore)
        {
            // These local tallies shadow the fields and are copied in through the private setters
            // once the loop ends.
            var countOfComponentsWithCurrentlyFailingBuild = 0;
            var countOfComponentsWithRecentlyFailingBuild = 0;

            foreach (var component in dataStore.GetAllComponents())
            {
                // Load errors count as a current failure whether or not the component is out of
                // date. Otherwise a failed build counts as recent when the component is out of
                // date and as current when it is not. For example, one component with load errors,
                // one failed and out of date, and one failed and up to date give 2 current, 1
                // recent and 3 in all.
                if (component.SnapshotComponent.LoadErrors.Any())
                    countOfComponentsWithCurrentlyFailingBuild++;
                else if (component.HasFailedBuild)
                {
                    if (component.IsOutOfDate)
                        countOfComponentsWithRecentlyFailingBuild++;
                    else
                        countOfComponentsWithCurrentlyFailingBuild++;
                }
            }

            SetCountOfComponentsWithCurrentlyFailingBuild(countOfComponentsWithCurrentlyFailingBuild);
            SetCountOfComponentsWithRecentlyFailingBuild(countOfComponentsWithRecentlyFailingBuild);
        }

        public int CountOfComponentsWithCurrentlyFailingBuild
        {
            get { return this.countOfComponentsWithCurrentlyFailingBuild; }
        }

        private void SetCountOfComponentsWithCurrentlyFailingBuild(int countOfComponentsWithCurrentlyFailingBuild)
        {
            this.countOfComponentsWithCurrentlyFailingBuild = countOfComponentsWithCurrentlyFailingBuild;
        }

        public int CountOfComponentsWithRecentlyFailingBuild
        {
            get { return this.countOfComponentsWithRecentlyFailingBuild; }
        }

        private void SetCountOfComponentsWithRecentlyFailingBuild(int countOfComponentsWithRecentlyFailingBuild)
        {
            this.countOfComponentsWithRecentlyFailingBuild = countOfComponentsWithRecentlyFailingBuild;
        }

        public int CountOfAllBuildFailures
        {
            get { return CountOfComponentsWithRecentlyFailingBuild + CountOfComponentsWithCurrentlyFailingBuild; }
        }

        /// <summary>
        /// Joins the current part and then the recent part. Either part is empty when its count is
        /// zero, so a store with no failures gives an empty string.
        /// </summary>
        public string GetStatusString()
        {
            var currentCountString = CountOfComponentsWithCurrentlyFailingBuild > 0
                                         ? CountOfComponentsWithCurrentlyFailingBuild + " Build Error" + StringHelper.GetSeperatingVerb(CountOfComponentsWithCurrentlyFailingBuild > 1) + Strings.bt(1451648754)
                                         : string.Empty;

            var recentCountString = CountOfComponentsWithRecentlyFailingBuild > 0
                                        ? CountOfComponentsWithRecentlyFailingBuild + " Build Error" + StringHelper.GetPastTenseSeperatingVerb(CountOfComponentsWithRecentlyFailingBuild > 1) + Strings.bt(1451648754)
                                        : string.Empty;

            return currentCountString + recentCountString;
        }

        public bool BuildHasRecentlyFailed()
        {
            return CountOfComponentsWithRecentlyFailingBuild > 0;
        }
    }
}

/*
 * Counts, once at construction, the components in the UI data store whose builds are failing. It
 * splits them into currently and recently failing and builds a status phrase from the two counts.
 * The counts are fixed after the constructor, so a new instance is needed to reflect later changes
 * in the store.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSIntegration2010.StatusIcon
{
	public class BuildFailureCount
	{
		public BuildFailureCount(IUIDataStore dataStore)
		{
			var numberOfComponentsWithCurrentlyFailingBuild = 0;
			var numberOfComponentsWithRecentlyFailingBuild = 0;

			var dataStoreComponents = dataStore.GetAllComponents();
			foreach (var dataStoreComponent in dataStoreComponents)
			{
				// A ComponentLoadError counts the component as currently failing whatever its
				// build state. Otherwise a failed build counts as recent when the component is out
				// of date, and as current when it is not.
				var componentHasLoadError = dataStoreComponent.SnapshotComponent.LoadErrors.Any(e => e is ComponentLoadError);

				if (componentHasLoadError)
					numberOfComponentsWithCurrentlyFailingBuild++;
				else if (dataStoreComponent.HasFailedBuild)
				{
					if (dataStoreComponent.IsOutOfDate)
						numberOfComponentsWithRecentlyFailingBuild++;
					else
						numberOfComponentsWithCurrentlyFailingBuild++;
				}
			}

			CountOfComponentsWithCurrentlyFailingBuild = numberOfComponentsWithCurrentlyFailingBuild;
			CountOfComponentsWithRecentlyFailingBuild = numberOfComponentsWithRecentlyFailingBuild;
		}

		public int CountOfComponentsWithCurrentlyFailingBuild { get; private set; }

		public int CountOfComponentsWithRecentlyFailingBuild { get; private set; }

		public int CountOfAllBuildFailures
		{
			get { return CountOfComponentsWithRecentlyFailingBuild + CountOfComponentsWithCurrentlyFailingBuild; }
		}

		public string GetStatusString()
		{
			// Each phrase is empty for a zero count, and a count above one selects the plural verb
			// form.
			var currentlyFailingComponentsString = CountOfComponentsWithCurrentlyFailingBuild > 0 ? CountOfComponentsWithCurrentlyFailingBuild + " " + StringHelper.GetSeperatingVerb(CountOfComponentsWithCurrentlyFailingBuild > 1) + " a failing build" : string.Empty;
			var recentlyFailingComponentsString = CountOfComponentsWithRecentlyFailingBuild > 0 ? CountOfComponentsWithRecentlyFailingBuild + " " + StringHelper.GetPastTenseSeperatingVerb(CountOfComponentsWithRecentlyFailingBuild > 1) + " a failing build" : string.Empty;

			return currentlyFailingComponentsString + recentlyFailingComponentsString;
		}

		public bool BuildHasRecentlyFailed()
		{
			return CountOfComponentsWithRecentlyFailingBuild > 0;
		}
	}
}

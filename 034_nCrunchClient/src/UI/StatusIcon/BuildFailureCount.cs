/*
 * Tallies build problems across the components in the model data store into two counts, then turns
 * them into a short status line for the status icon. All counting happens once in the constructor,
 * so an instance is a fixed snapshot, and a new one must be built to see later changes. The
 * string, total and flag members only read the stored counts.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core.Model;

namespace nCrunch.Client.UI.StatusIcon
{
	public class BuildFailureCount
	{
		private int countOfComponentsWithCurrentlyFailingBuild;
		private int countOfComponentsWithRecentlyFailingBuild;

		public BuildFailureCount(IModelDataStore dataStore)
		{
			// These local tallies shadow the fields of the same name, and each component adds to
			// at most one of them.
			var countOfComponentsWithRecentlyFailingBuild = 0;
			var countOfComponentsWithCurrentlyFailingBuild = 0;

			foreach (var loadedComponent in dataStore.GetAllComponents())
			{
				// Load errors come first: a component with any load error goes to the recent tally
				// even if it also reports a failed build. Components with neither are not counted.
				if (loadedComponent.SnapshotComponent.LoadErrors.Any())
					countOfComponentsWithRecentlyFailingBuild++;
				else if (loadedComponent.HasFailedBuild)
				{
					// A failed build on an out-of-date component goes to the current tally, and on
					// an up-to-date one to the recent tally.
					if (loadedComponent.IsOutOfDate)
						countOfComponentsWithCurrentlyFailingBuild++;
					else
						countOfComponentsWithRecentlyFailingBuild++;
				}
			}

			SetCountOfComponentsWithCurrentlyFailingBuild(countOfComponentsWithRecentlyFailingBuild);
			SetCountOfComponentsWithRecentlyFailingBuild(countOfComponentsWithCurrentlyFailingBuild);
		}

		public int CountOfComponentsWithCurrentlyFailingBuild
		{
			get { return countOfComponentsWithCurrentlyFailingBuild; }
		}

		private void SetCountOfComponentsWithCurrentlyFailingBuild(int value)
		{
			countOfComponentsWithCurrentlyFailingBuild = value;
		}
		
		public int CountOfComponentsWithRecentlyFailingBuild
		{
			get { return countOfComponentsWithRecentlyFailingBuild; }
		}

		private void SetCountOfComponentsWithRecentlyFailingBuild(int value)
		{
			countOfComponentsWithRecentlyFailingBuild = value;
		}

		public int CountOfAllBuildFailures
		{
			// Sum of both stored counts, so it covers every component tallied in the constructor;
			// for example, 2 plus 1 gives 3.
			get { return CountOfComponentsWithRecentlyFailingBuild + CountOfComponentsWithCurrentlyFailingBuild; }
		}

		public string GetStatusString()
		{
			var outOfDateComponentFailureString = CountOfComponentsWithCurrentlyFailingBuild > 0
				? CountOfComponentsWithCurrentlyFailingBuild + " " +
				  StringHelper.GetSeperatingVerb(CountOfComponentsWithCurrentlyFailingBuild > 1) + "component"
				: null;
				
			var recentComponentFailureString = CountOfComponentsWithRecentlyFailingBuild > 0
				? CountOfComponentsWithRecentlyFailingBuild + " " +
				  StringHelper.GetPastTenseSeperatingVerb(CountOfComponentsWithRecentlyFailingBuild > 1) + "component"
				: null;

			// Returns null when both counts are zero, a single part when only one is non-zero, and
			// otherwise both parts joined by ", ".
			if (outOfDateComponentFailureString == null)
				return recentComponentFailureString;

			if (recentComponentFailureString == null)
				return outOfDateComponentFailureString;
			
			return outOfDateComponentFailureString + ", " + recentComponentFailureString;
		}

		public bool BuildHasRecentlyFailed()
		{
			return CountOfComponentsWithRecentlyFailingBuild > 0;
		}
	}
}

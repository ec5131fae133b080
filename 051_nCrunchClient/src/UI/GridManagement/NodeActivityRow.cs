/*
 * Turns one activity of a grid node into a row for the node activity list, holding its name,
 * progress and client, plus an icon chosen from the name's prefix.
 */
using System;
using nCrunch.Client.Grid;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.UI.GridManagement
{
    [Serializable]
    public class NodeActivityRow : TreeGridRow
    {
        public NodeActivityRow(ClientNodeActivity activity) : base(activity.Id.ToString())
        {
            TaskName = activity.Name;
            Progress = activity.Progress;
            // A missing client is shown as an empty string rather than null.
            ApplicableClient = activity.ApplicableClient == null ? string.Empty : activity.ApplicableClient.ToString();
            IsBackgroundActivity = activity.IsBackgroundActivity;	

            // The icon index is picked by name prefix. "Transferring" gives 1, and "Processing
            // Task: Executing", "Analysing" and "Building" give 2, 3 and 4, so "Processing Task:
            // Building X" gives 4. Any other name gives 0. The prefixes do not overlap, so the
            // order of the checks does not change the result.
            PrimaryImageIndex = mapImageIndexUsingName(activity.Name);		}		private int mapImageIndexUsingName(string name)		{			if (name.StartsWith("Transferring"))			{				return 1;			}	
			if (name.StartsWith("Processing Task: Executing"))			{				return 2;			}

			if (name.StartsWith("Processing Task: Analysing"))			{				return 3;			}

			if (name.StartsWith("Processing Task: Building"))			{				return 4;			}

			return 0;		}

		[DisplayAsString(250, 0)]
        [Title("Task Name")]
        public string TaskName { get; private set;  }

        [DisplayAsString(100, 1)]
        public string Progress { get; private set; }

        [DisplayAsString(100, 0)]
        [Title("Client")]
        public string ApplicableClient { get; private set; }

        public bool IsBackgroundActivity { get; private set; }
    }
}

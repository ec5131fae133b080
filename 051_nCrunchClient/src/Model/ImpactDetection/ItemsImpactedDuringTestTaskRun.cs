using System;
using System.Collections.Generic;

namespace nCrunch.Client.Model.ImpactDetection
{
    /// <summary>
    /// Temporarily stores items that have been impacted while tests were executing.
    /// </summary>
    public class ItemsImpactedDuringTestTaskRun
    {
        /// <summary>
        /// These are lists, not sets. The same component and id can appear more than once, each
        /// time with its own snapshot version.
        /// </summary>
        public IList<ImpactedItem> ImpactedClasses { get; } = new List<ImpactedItem>();
        public IList<ImpactedItem> ImpactedMethods { get; } = new List<ImpactedItem>();

        public ItemsImpactedDuringTestTaskRun(Guid testExecutionTaskId)
        {
            TestExecutionTaskId = testExecutionTaskId;
        }

        public Guid TestExecutionTaskId { get; }
    }
}

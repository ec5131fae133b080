/*
 * Row of the processing queue grid describing one task. The DisplayAsString attributes place each
 * public property in a column slot with a width, and Title supplies a heading. Columns marked
 * InvisibleByDefault start hidden. The contextual object is a UITask built from the task id and
 * the kill flag, so both should be set before the row is used.
 */
using System;
using nCrunch.Client.Model;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.UI.ProcessingQueue
{
    [Serializable]
    public class QueueTaskRow : TreeGridRow
    {
        public QueueTaskRow(string id) : base(id)
        {
        }

        /// <summary>
        /// Copied into the UITask returned by GetContextualObject, so it must identify the queued
        /// task.
        /// </summary>
        public Guid TaskId { get; set; }

        /// <summary>
        /// A new UITask is built on each call from the current TaskId and CanBeKilled values.
        /// </summary>
        public virtual object GetContextualObject() =>
            new UITask(TaskId, CanBeKilled);

        /// <summary>
        /// Carries no display attribute, so it appears only through the contextual object.
        /// </summary>
        public bool CanBeKilled { get; set; }

        [DisplayAsString(width: 200, columnSlot: 0)]
        public string Task { get; set; }

        [DisplayAsString(width: 150, columnSlot: 1)]
        public string Status { get; set; }

        /// <summary>
        /// Unlike the other text columns, the target is FormattedText.
        /// </summary>
        [DisplayAsString(width: 600, columnSlot: 2)]
        public FormattedText Target { get; set; }

        /// <summary>
        /// Shown with the "n0" format like the metrics counts, although it has no format argument
        /// here.
        /// </summary>
        [DisplayAsString(width: 150, columnSlot: 3)]
        public int Priority { get; set; }

        [DisplayAsString(width: 300, columnSlot: 4), Title("Expected Processing Time")]
        public string ExpectedProcessingTime { get; set; }

        [DisplayAsString(width: 250, columnSlot: 5), Title("Actual Processing Time")]
        public string ProcessingTime { get; set; }

        [DisplayAsString(width: 300, columnSlot: 6), Title("Inclusively Used Resources"), InvisibleByDefault]
        public string InclusivelyUsedResources { get; set; }

        [DisplayAsString(width: 300, columnSlot: 7), Title("Exclusively Used Resources"), InvisibleByDefault]
        public string ExclusivelyUsedResources { get; set; }

        [DisplayAsString(width: 280, columnSlot: 8), Title("Required Capabilities"), InvisibleByDefault]
        public string RequiredCapabilities { get; set; }

        [DisplayAsString(width: 200, columnSlot: 9), Title("Server")]
        public string GridNode { get; set; }

        [DisplayAsString(width: 200, columnSlot: 10), Title("Process Id")]
        public string ProcessId { get; set; }

        [DisplayAsString(width: 280, columnSlot: 11), Title("Duplicated Dimension"), InvisibleByDefault]
        public string DuplicatedDimension { get; set; }

        [DisplayAsString(width: 150, columnSlot: 12), Title("Thread Count"), InvisibleByDefault]
        public int ThreadCount { get; set; }

        [DisplayAsString(width: 290, columnSlot: 13), Title("Planned Processing Node"), InvisibleByDefault]
        public string PlannedProcessingNode { get; set; }

        [DisplayAsString(width: 150, columnSlot: 14), Title("Lane"), InvisibleByDefault]
        public string Lane { get; set; }

        [DisplayAsString(width: 300, columnSlot: 14), Title("Assigned CPU Cores"), InvisibleByDefault]
        public string AssignedCpuCores { get; set; }

        /// <summary>
        /// Empty by default. Rows that can navigate somewhere override it, as the test row does.
        /// </summary>
        public virtual void DoubleClick()
        {
        }
    }
}

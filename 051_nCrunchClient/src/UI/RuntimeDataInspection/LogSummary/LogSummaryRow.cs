/*
 * Represents one row of the log summary tree grid: the bytes a scope allocated in the runtime data
 * log and the source line where that scope starts. The grid's columns come from the
 * attribute-marked properties; the four per-row counts are hidden by default, and their subtree
 * totals are shown instead. Once the tree is linked, CalculateTotals must run on each root before
 * CalculatePercentageOfTotal, because the percentage reads the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection.LogSummary
{
    [Serializable]
	public class LogSummaryRow : TreeGridRow
    {
        public LogSummaryRow(string id) : base(id)
        {

        }

        /// <summary>
        /// Collects each node's contextual object, which is its document line unless a subclass
        /// overrides it, into one command context.
        /// </summary>
        public static CommandContext GetCommandContextForNodes(IEnumerable<LogSummaryRow> nodes)
        {
            var result = new CommandContext();
            result.AddObjects(nodes.Select(n => n.GetContextualObject()));
            return result;
        }

        public virtual object GetContextualObject()
        {
            return DocumentLine;
        }

        public RdiScopeDurableId ParentScope { get; set; }
        /// <summary>
        /// The key that LogSummarySynchroniser uses to find this row's parent row.
        /// </summary>
        public long ParentScopeMappedId { get; set; }
        public ScopeLine DocumentLine { get; set; }
        public RdiScopeDurableId ScopeId { get; set; }

        [DisplayAsString(200, 0)]
        [Title("Project")]
        public string Project { get; set; }

        [DisplayAsString(250, 1)]
        [Title("Source File")]
        public string SourceFile { get; set; }

        [DisplayAsString(80, 2)]
        [Title("Line")]
        public long Line { get; set; }

        [DisplayAsString(100, 3, "P")]
        [Title("Log %")]
        public decimal LogPercent { get; set; }

        [DisplayAsString(150, 4, "N0")]
        [Title("Total Allocated Bytes")]
        public long TotalAllocatedBytes { get; set; }

        [DisplayAsString(150, 5, "N0")]
        [Title("Total Data Bytes")]
        public long TotalDataBytes { get; set; }

        [DisplayAsString(150, 6, "N0")]
        [Title("Total Overhead Bytes")]
        public long TotalOverheadBytes { get; set; }

        [DisplayAsString(150, 7, "N0")]
        [Title("Total Index Bytes")]
        public long TotalIndexBytes { get; set; }

        [DisplayAsString(200, 8, "N0")]
        [InvisibleByDefault]
        [Title("Allocated Bytes")]
        public long AllocatedBytes { get; set; }

        [DisplayAsString(200, 9, "N0")]
        [InvisibleByDefault]
        [Title("Data Bytes")]
        public long DataBytes { get; set; }

        [DisplayAsString(200, 10, "N0")]
        [InvisibleByDefault]
        [Title("Index Bytes")]
        public long IndexBytes { get; set; }

        [DisplayAsString(200, 11, "N0")]
        [InvisibleByDefault]
        [Title("Overhead Bytes")]
        public long OverheadBytes { get; set; }

        /// <summary>
        /// Recursively adds every descendant's totals to this row's own counts, children first. For
        /// example, own 100 bytes plus children totalling 40 and 60 gives 200. Each total is reset
        /// to the row's own value first, so running this again does not double count.
        /// </summary>
        public void CalculateTotals()
        {
            TotalAllocatedBytes = AllocatedBytes;
            TotalDataBytes = DataBytes;
            TotalOverheadBytes = OverheadBytes;
            TotalIndexBytes = IndexBytes;

            foreach (LogSummaryRow row in ChildRows)
            {
                row.CalculateTotals();

                TotalAllocatedBytes += row.TotalAllocatedBytes;
                TotalDataBytes += row.TotalDataBytes;
                TotalOverheadBytes += row.TotalOverheadBytes;
                TotalIndexBytes += row.TotalIndexBytes;
            }
        }

        public override string ToString()
        {
            return SourceFile + " line " + Line;
        }

        /// <summary>
        /// Stores the row's share as a fraction, which the "P" format displays as a percentage: 200
        /// of 800 gives 0.25, shown as 25%. A zero denominator gives zero instead of dividing by
        /// zero. Every descendant uses the same denominator.
        /// </summary>
        public void CalculatePercentageOfTotal(long highestTotalAllocatedBytes)
        {
            LogPercent = highestTotalAllocatedBytes == 0 ? decimal.Zero : TotalAllocatedBytes / (decimal) highestTotalAllocatedBytes;

            foreach (LogSummaryRow row in ChildRows)
            {
                row.CalculatePercentageOfTotal(highestTotalAllocatedBytes);
            }
        }
    }
}

/*
 * Holds one source line's hot-spot statistics as a row in the tree grid. Each execution time is
 * kept as a raw millisecond value plus an overall figure to compare it against. Setting either
 * half rebuilds the matching RelativeTimeSpan column, so the two halves may be set in any order.
 * Display attributes give each column's width and position, and columns marked invisible by
 * default start hidden.
 */
using System;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.HotSpots
{
	[Serializable]
    public class HotSpotsTreeRow : TreeGridRow
    {
        /// <summary>
        /// Per-row and overall milliseconds behind the three RelativeTimeSpan columns; both setters
        /// of each pair read both of its fields.
        /// </summary>
        private uint maxExecutionTimeInMilliseconds;
        private uint overallMaximumExecutionTime;
        private uint overallTotalExecutionTime;
        private uint overallAverageExecutionTime;
        private uint totalExecutionTimeInMilliseconds;
        private double averageExecutionTimeInMilliseconds;
        /// <summary>
        /// Set once in the constructor and only exposed through a read-only property.
        /// </summary>
        private readonly bool isExcludedFromAggregation;

        public HotSpotsTreeRow(string id, bool isExcludedFromAggregation)
            : base(id)
        {
            this.isExcludedFromAggregation = isExcludedFromAggregation;
        }

        /// <summary>
        /// Picks the icon index from three inputs checked in order: updating wins over out-of-date,
        /// and any failing test, current or out-of-date, selects the failing variant. For example,
        /// updating with one failure gives 9, out-of-date with none gives 8, and idle with none
        /// gives 6.
        /// </summary>
        public override int PrimaryImageIndex
        {
            get 
            {
                if (IsUpdating)
                {
                    if (NumberOfCurrentFailingTests > 0 || NumberOfOutOfDateFailingTests > 0)
                        return 9;

                    return 7;
                }

                if (IsOutOfDate && (NumberOfCurrentFailingTests > 0 || NumberOfOutOfDateFailingTests > 0))
                    return 10;

                if (IsOutOfDate)
                    return 8;

                if (NumberOfCurrentFailingTests > 0 || NumberOfOutOfDateFailingTests > 0)
                    return 5;

                return 6;
            }
        }

        /// <summary>
        /// Both flags only feed PrimaryImageIndex here; their setters raise no notification in this
        /// class.
        /// </summary>
        public bool IsUpdating { get; set; }
        public bool IsOutOfDate { get; set; }

        public uint OverallMaximumExecutionTime
        {
            get { return overallMaximumExecutionTime; }
            set
            {
                overallMaximumExecutionTime = value; 
                // Reuses the stored per-row maximum, so the overall figure can change without the
                // row value being set again.
                MaxExecutionTime = new RelativeTimeSpan(maxExecutionTimeInMilliseconds, overallMaximumExecutionTime);
            }
        }

        public uint OverallTotalExecutionTime
        {
            get { return overallTotalExecutionTime; }
            set 
            { 
                overallTotalExecutionTime = value; 
                TotalExecutionTime = new RelativeTimeSpan(totalExecutionTimeInMilliseconds, overallTotalExecutionTime);
            }
        }

        public uint OverallAverageExecutionTime
        {
            get { return overallAverageExecutionTime; }
            set
            {
                overallAverageExecutionTime = value;
                // Convert.ToUInt32 rounds the double to the nearest integer, with halves going to
                // the even value, so 12.5 ms becomes 12 and 13.5 becomes 14. Values outside the
                // uint range throw OverflowException.
                AverageExecutionTime = new RelativeTimeSpan(Convert.ToUInt32(averageExecutionTimeInMilliseconds), overallAverageExecutionTime);
            }
        }

        public uint MaxExecutionTimeInMilliseconds
        {
            get { return maxExecutionTimeInMilliseconds; }
            set
            {
                maxExecutionTimeInMilliseconds = value;
                MaxExecutionTime = new RelativeTimeSpan(maxExecutionTimeInMilliseconds, overallMaximumExecutionTime);
            }
        }

        public uint TotalExecutionTimeInMilliseconds
        {
            get { return totalExecutionTimeInMilliseconds; }
            set
            {
                totalExecutionTimeInMilliseconds = value;
                TotalExecutionTime = new RelativeTimeSpan(totalExecutionTimeInMilliseconds, overallTotalExecutionTime);
            }
        }

        public double AverageExecutionTimeInMilliseconds
        {
            get { return averageExecutionTimeInMilliseconds; }
            set
            {
                averageExecutionTimeInMilliseconds = value;
                // Same rounding as the overall setter; the field and getter keep the unrounded
                // double.
                AverageExecutionTime = new RelativeTimeSpan(Convert.ToUInt32(averageExecutionTimeInMilliseconds), overallAverageExecutionTime);
            }
        }

        [Title("Location")]
        [DisplayAsString(200, 0)]
        public string Location
        {
            // Reads Source, so Source should be set first. For example, a source file Foo.cs with
            // LineIndex 42 shows "Foo.cs:42".
            get { return string.Format("{0}:{1}", Source.GetFileName(), LineIndex); }
        }

        [DisplayAsString(150, 1)]
        [Title("Line Text")]
        public string LineText { get; set; }

        [Title("Max Execution Time")]
        [DisplayAsRelativeTimeSpan(100, 2)]
        public RelativeTimeSpan MaxExecutionTime { get; set; }

        [Title("Average Execution Time")]
        [DisplayAsRelativeTimeSpan(100, 3)]
        public RelativeTimeSpan AverageExecutionTime { get; set; }

        [Title("Total Execution Time")]
        [DisplayAsRelativeTimeSpan(100, 4)]
        public RelativeTimeSpan TotalExecutionTime { get; set; }

        [DisplayAsString(100, 5)]
        [InvisibleByDefault]
        public string Component { get; set; }

        [DisplayAsString(100, 6)]
        [InvisibleByDefault]
        public FilePath Source { get; set; }

        [DisplayAsString(50, 7)]
        [InvisibleByDefault]
        [Title("Line index")]
        public int LineIndex { get; set; }

        [DisplayAsString(100, 8)]
        [InvisibleByDefault]
        [Title("Total Number of Tests")]
        public int TotalNumberOfTests { get { return NumberOfOutOfDateFailingTests + NumberOfCurrentFailingTests + NumberOfCurrentPassingTests + NumberOfOutOfDatePassingTests; } }

        [DisplayAsString(100, 9)]
        [InvisibleByDefault]
        [Title("Out Of Date Passing Tests")]
        public int NumberOfOutOfDatePassingTests { get; set; }

        [DisplayAsString(100, 10)]
        [InvisibleByDefault]
        [Title("Current Passing Tests")]
        public int NumberOfCurrentPassingTests { get; set; }

        [DisplayAsString(100, 11)]
        [InvisibleByDefault]
        [Title("Out Of Date Failing Tests")]
        public int NumberOfOutOfDateFailingTests { get; set; }

        [DisplayAsString(100, 12)]
        [InvisibleByDefault]
        [Title("Current Failing Tests")]
        public int NumberOfCurrentFailingTests { get; set; }

        [DisplayAsString(300, 13)]
        [InvisibleByDefault]
        [Title("Is Excluded From Aggregation")]
        public bool IsExcludedFromAggregation
        {
            get { return isExcludedFromAggregation;  }
        }
    }
}

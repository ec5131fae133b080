/*
 * Row for one hot-spot source line, holding its location, text, execution-time statistics and
 * pass/fail counts. Each time statistic is stored both raw and as a RelativeTimeSpan against an
 * overall value. Setting either side rebuilds the span, so the raw and overall values can be set
 * in any order. The icon depends on the update state and on whether any test fails.
 */
namespace nCrunch.Client.UI.HotSpots.Rows;

using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.IO;
using System;

[Serializable]
public class HotSpotsTreeRow : TreeGridRow
{
    /// <summary>
    /// Raw per-line times in milliseconds, each paired with the matching overall value taken from
    /// the setters below.
    /// </summary>
    private uint _maxExecutionTimeInMilliseconds;
    private uint _overallMaximumExecutionTime;
    private uint _overallTotalExecutionTime;
    private uint _overallAverageExecutionTime;
    private uint _totalExecutionTimeInMilliseconds;
    private double _averageExecutionTimeInMilliseconds;

    public HotSpotsTreeRow(string id, bool isExcludedFromAggregation) : base(id) {
        IsExcludedFromAggregation = isExcludedFromAggregation;
    }

    /// <summary>
    /// Three states times two outcomes: updating gives 9 or 7, out of date gives 10 or 8, and
    /// otherwise 5 or 6, with the first of each pair used when any current or out-of-date test
    /// fails. For example, a row that is not updating, is out of date and has one current failure
    /// gives 10.
    /// </summary>
    public override int PrimaryImageIndex => IsUpdating
        ? NumberOfCurrentFailingTests > 0 || NumberOfOutOfDateFailingTests > 0 ? 9 : 7
        : IsOutOfDate ? NumberOfCurrentFailingTests>0 || NumberOfOutOfDateFailingTests > 0 ? 10 : 8
        : NumberOfCurrentFailingTests>0 || NumberOfOutOfDateFailingTests > 0 ? 5 : 6;

    /// <summary>
    /// Both flags feed PrimaryImageIndex, and IsUpdating takes precedence.
    /// </summary>
    public bool IsUpdating { get; set; }
    public bool IsOutOfDate { get; set; }

    /// <summary>
    /// Setting an overall value recomputes only its own span, using the raw value already stored.
    /// </summary>
    public uint OverallMaximumExecutionTime {
        get => _overallMaximumExecutionTime;
        set {
            _overallMaximumExecutionTime = value;
            MaxExecutionTime = new RelativeTimeSpan(_maxExecutionTimeInMilliseconds, _overallMaximumExecutionTime);
        }
    }

    public uint OverallTotalExecutionTime {
        get => _overallTotalExecutionTime;
        set {
            _overallTotalExecutionTime = value;
            TotalExecutionTime = new RelativeTimeSpan(_totalExecutionTimeInMilliseconds, _overallTotalExecutionTime);
        }
    }

    public uint OverallAverageExecutionTime {
        get => _overallAverageExecutionTime;
        set {
            _overallAverageExecutionTime = value;
            // Convert.ToUInt32 rounds to the nearest whole number with ties to even, so 12.5 shows
            // as 12 and 13.5 as 14; an average below -0.5 or beyond the uint range throws
            // OverflowException.
            AverageExecutionTime = new RelativeTimeSpan(Convert.ToUInt32(_averageExecutionTimeInMilliseconds), _overallAverageExecutionTime);
        }
    }

    public uint MaxExecutionTimeInMilliseconds {
        get => _maxExecutionTimeInMilliseconds;

        set {
            _maxExecutionTimeInMilliseconds = value;
            MaxExecutionTime = new RelativeTimeSpan(_maxExecutionTimeInMilliseconds, _overallMaximumExecutionTime);
        }
    }

    public uint TotalExecutionTimeInMilliseconds {
        get => _totalExecutionTimeInMilliseconds;
        set {
            _totalExecutionTimeInMilliseconds = value;
            TotalExecutionTime = new RelativeTimeSpan(_totalExecutionTimeInMilliseconds, _overallTotalExecutionTime);
        }
    }

    public double AverageExecutionTimeInMilliseconds {
        get => _averageExecutionTimeInMilliseconds;

        set {
            _averageExecutionTimeInMilliseconds = value;
            AverageExecutionTime = new RelativeTimeSpan(Convert.ToUInt32(_averageExecutionTimeInMilliseconds), _overallAverageExecutionTime);
        }
    }

    [DisplayAsString(200, 0)]
    [Title("Location")]
    public string Location => $"{Source.GetFileName()}: line {LineIndex}";

    [DisplayAsString(150,1)]
    [Title("Line Text")]
    public string LineText { get; set; }

    [DisplayAsRelativeTimeSpan(100, 2)]
    [Title("Max Execution Time")]
    public RelativeTimeSpan MaxExecutionTime { get; set; }

    [DisplayAsRelativeTimeSpan(100, 3)]
    [Title("Average Execution Time")]
    public RelativeTimeSpan AverageExecutionTime { get; set; }

    [DisplayAsRelativeTimeSpan(100, 4)]
    [Title("Total Execution Time")]
    public RelativeTimeSpan TotalExecutionTime { get; set; }

    [DisplayAsString(100, 5)]
    [InvisibleByDefault]
    public string Component { get; set; }

    [DisplayAsString(100, 6)]
    [InvisibleByDefault]
    public FilePath Source { get; set; }

    [DisplayAsString(50, 7)]
    [Title("Line index")]
    [InvisibleByDefault]
    public int LineIndex { get; set; }

    [DisplayAsString(100, 8)]
    [Title("Total Number of Tests")]
    [InvisibleByDefault]
    public int TotalNumberOfTests {
        // The sum of the four counts; it has no setter, so it always matches them.
        get => NumberOfOutOfDateFailingTests + NumberOfCurrentFailingTests + NumberOfCurrentPassingTests + NumberOfOutOfDatePassingTests;
    }


    [DisplayAsString(100, 9)]
    [Title("Out Of Date Passing Tests")]
    [InvisibleByDefault]
    public int NumberOfOutOfDatePassingTests { get; set; }

    [DisplayAsString(100,10)]
    [Title("Current Passing Tests")]
    [InvisibleByDefault]
    public int NumberOfCurrentPassingTests { get; set; }

    [DisplayAsString(100,11)]
    [Title("Out Of Date Failing Tests")]
    [InvisibleByDefault]
    public int NumberOfOutOfDateFailingTests { get; set; }

    [DisplayAsString(100,12)]
    [Title("Current Failing Tests")]
    [InvisibleByDefault]
    public int NumberOfCurrentFailingTests { get; set; }

    /// <summary>
    /// Fixed by the constructor argument; unlike the structure rows, this row does not read the
    /// exclusion setting.
    /// </summary>
    [Title("Is Excluded From Aggregation")]
    [DisplayAsString(300, 13)]
    [InvisibleByDefault]
    public bool IsExcludedFromAggregation { get; }
}

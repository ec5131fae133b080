/*
 * Records a tree of timed activities, each with a name, a start, a stop and its children, and
 * renders the tree as an indented text report. Children are attached through AddChild,
 * EnsureTimesAreAligned shifts a whole subtree by one offset, and DumpPerfData walks the tree
 * depth-first, listing children in start order and adding "(unknown)" lines for time that no child
 * covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Common.PerformanceTracking;

[Serializable]
public class PerfActivity
{
    public string Name { get; set; }
    public PerfActivity Parent { get; private set; }
    public List<PerfActivity> Children { get; private set; }

    /// <summary>
    /// Shifts this activity and every descendant by the same offset, so gaps between them are kept;
    /// a stop earlier than its start is clamped to give a zero duration.
    /// </summary>
    public void EnsureTimesAreAligned(TimeSpan offset)
    {
        Start += offset;
        Stop += offset;

        if (Stop < Start)
            Stop = Start;

        foreach (var child in Children)
            child.EnsureTimesAreAligned(offset);
    }

    public DateTime Start { get; set; }
    public DateTime Stop { get; set; }

    public PerfActivity(string name, PerfActivity parent, DateTime start)
    {
        Name = name;
        Parent = parent;
        Children = _noChildren;
        Start = start;
    }

    private PerfActivity()
    {
    }

    public void AddChild(PerfActivity activity)
    {
        // All instances begin by sharing one empty list, so it is replaced on the first add;
        // adding to the shared list would give the child to every activity.
        if (Children == _noChildren)
            Children = new List<PerfActivity>();

        Children.Add(activity);
    }

    public void DumpPerfData(StringBuilder sb, int nestLevel)
    {
        sb.AppendLine(StringExtensions.Duplicate("  ", nestLevel) +
                      TimeSpanExtensions.FormatToString(Stop - Start) + " " + Name +
                      "        (" + Start.ToString("hh:mm:ss.fff") + "-" + Stop.ToString("hh:mm:ss.fff") + ")");

        PerfActivity previousChild = null;

        // Gaps are measured from the parent's start for the first child and from the previous
        // child's stop after that.
        foreach (var child in Children.OrderBy(c => c.Start))
        {
            var gap = previousChild == null ? child.Start - Start : child.Start - previousChild.Stop;
            // Only gaps over 40 ms are shown, e.g. a parent starting at 10:00:00.000 with its
            // first child at 10:00:00.100 gets a 100 ms "(unknown)" line.
            if (gap.TotalMilliseconds > 40)
                sb.AppendLine(StringExtensions.Duplicate("  ", nestLevel + 1) + TimeSpanExtensions.FormatToString(gap) +
                              " (unknown)");

            child.DumpPerfData(sb, nestLevel + 1);

            previousChild = child;
        }

        if (previousChild != null)
        {
            var gap = Stop - previousChild.Stop;
            if (gap.TotalMilliseconds > 40)
                sb.AppendLine(StringExtensions.Duplicate("  ", nestLevel + 1) + TimeSpanExtensions.FormatToString(gap) +
                              " (unknown)");
        }
    }

    private static readonly List<PerfActivity> _noChildren = new List<PerfActivity>(0);
}

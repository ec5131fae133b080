/*
 * Records a tree of timed activities and renders it as an indented text report. Each node keeps
 * its parent, its start and stop times, and a child list that begins as one shared empty list.
 * AddChild gives a node its own list the first time a child is added. EnsureTimesAreAligned shifts
 * a whole subtree by one offset. DumpPerfData walks the tree depth first and reports any stretch
 * over 40 ms that no child covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Common.PerformanceTracking
{
    [Serializable]
    public class PerfActivity
    {
        /// <summary>
        /// Shared by every childless node, so it must never be added to; AddChild checks for it by
        /// reference.
        /// </summary>
        private static readonly List<PerfActivity> _noChildren = new List<PerfActivity>(0);

        public string Name { get; set; }
        public PerfActivity Parent { get; private set; }
        public List<PerfActivity> Children { get; private set; }

        public void EnsureTimesAreAligned(TimeSpan offset)
        {
            Start += offset;
            Stop += offset;
            // A Stop left at its default, or one that falls before Start, is clamped to Start, so
            // the durations shown later are never negative.
            if (Stop < Start)
                Stop = Start;

            foreach(PerfActivity activity in Children)
                activity.EnsureTimesAreAligned(offset);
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
            if (Children == _noChildren)
                Children = new List<PerfActivity>();

            Children.Add(activity);
        }

        public void DumpPerfData(StringBuilder sb, int nestLevel)
        {
            sb.AppendLine((new string(' ', nestLevel*2)) + (Stop - Start).FormatToString() + " " + Name + "        (" + Start.ToString("hh:mm:ss.fff") + "-" + Stop.ToString("hh:mm:ss.fff") + ")");

            PerfActivity lastChild = null;
            // Children are sorted by Start so gaps are measured between consecutive children. For
            // a parent running 0 to 300 ms with children at 10 to 50 and 120 to 200, the 10 ms
            // lead-in is not shown, while the 70 ms and 100 ms gaps are listed as unknown.
            foreach (PerfActivity child in Children.OrderBy(c => c.Start).ToArray())
            {
                TimeSpan gap;
                if (lastChild == null)
                    gap = child.Start - Start;
                else
                    gap = child.Start - lastChild.Stop;

                if (gap.TotalMilliseconds > 40)
                    sb.AppendLine((new string(' ', (nestLevel + 1) * 2)) + gap.FormatToString() + " (unknown)");

                child.DumpPerfData(sb, nestLevel + 1);
                lastChild = child;
            }

            if (lastChild != null)
            {
                TimeSpan gap = Stop - lastChild.Stop;
                if (gap.TotalMilliseconds > 40)
                    sb.AppendLine((new string(' ', (nestLevel + 1) * 2)) + gap.FormatToString() + " (unknown)");
            }
        }
    }
}

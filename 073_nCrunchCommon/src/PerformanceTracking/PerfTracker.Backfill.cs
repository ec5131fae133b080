using System;
using System.Linq;

namespace nCrunch.Common.PerformanceTracking
{
    public partial class PerfTracker
    {
        /// <summary>
        /// Gives the time under the root that no recorded step covers to activities of the given
        /// name, e.g. the time a task spent travelling to a grid node and back.
        /// </summary>
        public void BackfillActivity(string name)
        {
            lock (_rootActivity)
            {
                var gapStart = _rootActivity.Start;

                foreach (var child in _rootActivity.Children.OrderBy(c => c.Start).ToArray())
                {
                    if (child.Start > gapStart)
                        addActivity(name, gapStart, child.Start);

                    if (child.Stop > gapStart)
                        gapStart = child.Stop;
                }

                if (_rootActivity.Stop > gapStart)
                    addActivity(name, gapStart, _rootActivity.Stop);
            }
        }

        private void addActivity(string name, DateTime start, DateTime stop)
        {
            _rootActivity.AddChild(new PerfActivity(name, _rootActivity, start) { Stop = stop });
        }
    }
}

/*
 * Wraps a list of tasks kept in the order they were added or inserted, with a view ordered by
 * start time for placing them on tracks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class TaskCollection : IEnumerable<AggregateTaskBase>
    {
        private readonly List<AggregateTaskBase> _tasks;

        public TaskCollection()
        {
            _tasks = new List<AggregateTaskBase>();
        }

        public TaskCollection(IEnumerable<AggregateTaskBase> tasks)
        {
            // Copies the given tasks into a new list, so later changes to the source do not show
            // here.
            _tasks = tasks.ToList();
        }

        public IEnumerator<AggregateTaskBase> GetEnumerator()
        {
            return _tasks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Sorted again on each enumeration; OrderBy is stable, so tasks with equal start times
        /// keep their list order.
        /// </summary>
        public IEnumerable<AggregateTaskBase> InSequence => _tasks.OrderBy(t => t.StartTime);

        public void Add(AggregateTaskBase task)
        {
            _tasks.Add(task);
        }

        public void Insert(int index, AggregateTaskBase task)
        {
            _tasks.Insert(index, task);
        }

        public void Remove(AggregateTaskBase taskToRemove)
        {
            _tasks.Remove(taskToRemove);
        }

        public AggregateTaskBase this[int index] => _tasks.ElementAt(index);
    }
}

/*
 * Keeps one TrackedNode per name. Add merges tasks into an existing node or creates a new one, the
 * indexer looks nodes up by name, and AddStartAndEndFiller passes the run bounds to each node's
 * tracks. Names are matched exactly with Equals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class TrackedNodeCollection : IEnumerable<TrackedNode>
    {
        private readonly List<TrackedNode> _nodes;

        public TrackedNodeCollection()
        {
            _nodes = new List<TrackedNode>();
        }

        public void Add(string name, IEnumerable<AggregateTaskBase> allTasks, IEnumerable<GridNodeDisconnectedTask> tasksGridNodeTasks)
        {
            if (doesTheNodeExist(name))
            {
                // Single cannot meet duplicates, because this Add is the only insert path and it
                // checks the name first.
                _nodes.Single(n => n.Name.Equals(name))
                      .AddNewTasks(allTasks, tasksGridNodeTasks);
            }
            else
            {
                _nodes.Add(new TrackedNode(name, allTasks, tasksGridNodeTasks));
            }
        }

        private bool doesTheNodeExist(string name)
        {
            return _nodes.Any(n => n.Name.Equals(name));
        }

        public void AddStartAndEndFiller(DateTime runStart, DateTime runEnd)
        {
            foreach (var tracker in _nodes)
            {
                tracker.Tracks.AddStartAndEndFiller(runStart, runEnd);
            }
        }

        public IEnumerator<TrackedNode> GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public TrackedNode this[string name] 
        { 
            get 
            {
                // A missing name throws IndexOutOfRangeException rather than returning null.
                if (!doesTheNodeExist(name)) 
                    throw new IndexOutOfRangeException(); 

                return _nodes.FirstOrDefault(n => n.Name.Equals(name));
            } 
        }
    }
}

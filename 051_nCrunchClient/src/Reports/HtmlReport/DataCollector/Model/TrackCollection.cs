/*
 * Spreads a node's tasks over as few lanes as first-fit placement allows and then tidies them.
 * Tasks go to the first lane they fit in, and outages go into every lane. CleanUpTracks then sorts
 * each lane, fills its gaps, drops lanes with no real work and numbers the remaining lanes from 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class TrackCollection : IEnumerable<Track>
    {
        private readonly List<Track> _tracks;

        public TrackCollection()
        {
            // Starts with one empty lane, so the first task always lands in lane 1.
            _tracks = new List<Track> {new Track()};
        }

        public IEnumerator<Track> GetEnumerator()
        {
            return _tracks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void RemoveTracksThatOnlyHaveGridConnectionTasks()
        {
            // Walks backwards so that RemoveAt does not shift lanes not yet visited.
            for (var i = _tracks.Count - 1; i >= 0; i--)
            {
                var track = _tracks[i];
                if (track.IsEmpty())
                {
                    _tracks.RemoveAt(i);
                }
            }
        }

        public void AddTaskToTracks(AggregateTaskBase task)
        {
            // Example with tasks fed in start order: A from 0s to 5s goes to lane 1, B from 2s to
            // 4s overlaps it and opens lane 2, and C from 5s to 7s returns to lane 1.
            var track = _tracks.FirstOrDefault(t => t.FitsInTrack(task));
            if (track == null)
            {
                track = new Track();
                _tracks.Add(track);
            }
            track.Add(task);
        }

        public void SetTrackIdentifiers()
        {
            _tracks.Do(setTrackIdentifier);
        }

        private void setTrackIdentifier(Track track)
        {
            track.TrackIdentifier = _tracks.IndexOf(track) + 1;
        }

        public void RealignTracks()
        {
            _tracks.Do(t => t.Realign());
        }

        public void AddFillerTasksToTracks(IEnumerable<AggregateTaskBase> allTasksForNode)
        {
            _tracks.Do(t => t.AddFillerTasks(allTasksForNode));
        }

        public void AddStartAndEndFiller(DateTime runStart, DateTime runEnd)
        {
            _tracks.Do(t => t.AddStartAndEndFiller(runStart, runEnd));
        }

        /// <summary>
        /// Sorting comes first because AddGridNodeTask inserts by index, which need not follow
        /// start order; numbering comes last so that removed lanes leave no gaps in the
        /// identifiers.
        /// </summary>
        public void CleanUpTracks(IEnumerable<AggregateTaskBase> allTasksForNode)
        {
            RealignTracks();
            AddFillerTasksToTracks(allTasksForNode);

            RemoveTracksThatOnlyHaveGridConnectionTasks();
            SetTrackIdentifiers();
        }

        public void AddTaskToEachTrack(GridNodeDisconnectedTask gridNodeDisconnected)
        {
            foreach(var track in _tracks)
            {
                track.AddGridNodeTask(gridNodeDisconnected);
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace nCrunch.Client.ProgressReporting
{
    public static class ProgressReportingExtensions
    {
        /// <summary>
        /// Reports progress before yielding each item, so the last report is for index count-1 and
        /// never reaches count.
        /// </summary>
        public static IEnumerable<T> ToProgressTracker<T>(this IEnumerable<T> underlyingEnumerable, ProgressTask progressTask, int count)
        {
            var state = new FractionalProgressState(count, progressTask);
            var currentIndex = 0;

            foreach (var item in underlyingEnumerable)
            {
                state.UpdateProgress(currentIndex);
                yield return item;
                currentIndex++;
            }
        }

        ///<summary>Provides a progress tracking extension for enumerating ICollections, where the total number of items is known in advance.</summary>
        ///<param name="underlyingEnumerable">The collection being enumerated.</param>
        ///<param name="progressTask">The task which is being tracked.</param>
        public static IEnumerable<T> ToProgressTracker<T>(this ICollection<T> underlyingEnumerable, ProgressTask progressTask)
        {
            return underlyingEnumerable.ToProgressTracker(progressTask, underlyingEnumerable.Count);
        }
    }
}

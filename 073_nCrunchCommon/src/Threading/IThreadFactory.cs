using System;

namespace nCrunch.Common.Threading
{
    public interface IThreadFactory
    {
        /// <summary>
        /// Starts the action on a new background thread named "NCrunch." + threadName, pinned to
        /// the given cores when any are given.
        /// </summary>
        void CreateThread(Action threadStart, string threadName, int[] useCores = null);
    }
}

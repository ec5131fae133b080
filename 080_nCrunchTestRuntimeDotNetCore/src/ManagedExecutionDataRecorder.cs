using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore
{
    /// <summary>
    /// Handles recording of execution information
    /// </summary>
    public class ManagedExecutionDataRecorder : IExecutionDataRecorder, IDisposable
    {
        /// <summary>
        /// Swapped out by SetExecutionMaps and PullExecutionMaps; the Mark methods index into
        /// whichever array is current.
        /// </summary>
        private TestExecutionMap[] _executionMaps;
        /// <summary>
        /// Built once in the constructor and reinstated after every pull, so the Mark methods
        /// always have an array to index even when no maps were set.
        /// </summary>
        private readonly TestExecutionMap[] _nullExecutionMaps;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagedExecutionDataRecorder"/> class.
        /// </summary>
        /// <param name="specifications">The specifications.</param>
        public ManagedExecutionDataRecorder(ExecutionMapSpecification[] specifications)
        {
            // Null specifications are skipped. With none, or with all ids at zero, the array still
            // gets one slot.
            int maxMappingId = 0;
            foreach (var spec in specifications)
            {
                if (spec == null)
                {
                    continue;
                }

                if (spec.ComponentMappingId > maxMappingId)
                {
                    maxMappingId = spec.ComponentMappingId;
                }
            }

            // Indexed directly by ComponentMappingId, so its size is the highest id plus one. Ids
            // 0, 2 and 5 give a length of 6 with gaps left null. Ids are assumed to be zero or
            // more.
            _nullExecutionMaps = new TestExecutionMap[maxMappingId + 1];
            foreach (var spec in specifications)
            {
                if (spec == null)
                {
                    continue;
                }

                // A later specification with the same id replaces an earlier one.
                _nullExecutionMaps[spec.ComponentMappingId] = new TestExecutionMap(spec.ComponentMappingId,
                                                                                   spec.NumberOfSourceLines,
                                                                                   spec.NumberOfClasses);
            }

            _executionMaps = _nullExecutionMaps;
        }

        /// <summary>
        /// Retrieves, then clears the current execution maps.
        /// </summary>
        /// <returns></returns>
        public TestExecutionMap[] PullExecutionMaps()
        {
            // Hands back the current array and reinstates the default maps, so marks recorded
            // after the pull land in those maps.
            var result = _executionMaps;
            _executionMaps = _nullExecutionMaps;
            return result;
        }

        /// <summary>
        /// Sets the current execution maps.
        /// </summary>
        /// <param name="maps">The maps.</param>
        public void SetExecutionMaps(TestExecutionMap[] maps)
        {
            // The array is used as given. A componentMappingId outside its length, or a null
            // entry, fails on the next mark for that id.
            _executionMaps = maps;
        }

        /// <summary>
        /// Marks line execution time.
        /// </summary>
        /// <param name="componentMappingId">The component mapping id.</param>
        /// <param name="lineMarkerIndex">Index of the line marker.</param>
        /// <param name="tickCount">The tick count.</param>
        [DebuggerStepThrough]
        public void MarkTestLineExecutionTime(int componentMappingId, int lineMarkerIndex, uint tickCount)
        {
            // No range or null check here. A bad id throws from the array access.
            _executionMaps[componentMappingId].MarkTestLineExecutionTime(lineMarkerIndex, tickCount);
        }

        /// <summary>
        /// Marks execution of line.
        /// </summary>
        /// <param name="componentMappingId">The component mapping id.</param>
        /// <param name="lineMarkerIndex">Index of the line marker.</param>
        [DebuggerStepThrough]
        public void MarkExecutionOfLine(int componentMappingId, int lineMarkerIndex)
        {
            _executionMaps[componentMappingId].MarkExecutionOfLine(lineMarkerIndex);
        }

        /// <summary>
        /// Marks the coverage of class.
        /// </summary>
        /// <param name="componentMappingId">The component mapping id.</param>
        /// <param name="classIndex">Index of the class.</param>
        [DebuggerStepThrough]
        public void MarkCoverageOfClass(int componentMappingId, int classIndex)
        {
            _executionMaps[componentMappingId].MarkCoverageOfClass(classIndex);
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

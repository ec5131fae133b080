/*
 * Holds one test's execution map in process memory. Each line marker is a uint that stays
 * uint.MaxValue until the line runs and then holds its accumulated ticks (0 when the line is
 * marked without timing), and each class has a bool. It mirrors the layout that SharedExecutionMap
 * keeps in shared memory, and it offers queries that list executed lines and covered classes.
 */
namespace nCrunch.TestRuntime.DotNetCore
{
    public class TestExecutionMap
    {
        private readonly uint[] _tickCountMarkers;
        private readonly bool[] _classCoverageMarkers;

        public TestExecutionMap(int testPositionInMasterMap, int numberOfLineMarkers, int numberOfClasses)
        {
            TestPositionInMasterMap = testPositionInMasterMap;
            _tickCountMarkers = new uint[numberOfLineMarkers];
            _classCoverageMarkers = new bool[numberOfClasses];
            // Starts every line as not executed; the class markers are already false when the
            // array is created.
            initialise();
        }

        /// <summary>
        /// Keeps the given arrays rather than copies, so later writes through either reference are
        /// seen by both.
        /// </summary>
        public TestExecutionMap(int testPositionInMasterMap, uint[] tickCountMarkers, bool[] classCoverageMarkers)
        {
            TestPositionInMasterMap = testPositionInMasterMap;
            _tickCountMarkers = tickCountMarkers;
            _classCoverageMarkers = classCoverageMarkers;
        }

        private void initialise()
        {
            var mapSize = _tickCountMarkers.Length;
            for (var i = 0; i < mapSize; i++ )
                _tickCountMarkers[i] = uint.MaxValue;
        }

        public uint[] TickCountMarkers => _tickCountMarkers;

        public bool[] ClassCoverageMarkers => _classCoverageMarkers;

        /// <summary>
        /// Two passes: the first counts executed lines to size the result, and the second fills it
        /// in index order.
        /// </summary>
        public long[] GetExecutedLines()
        {
            var executionCount = 0;
            var numberLines = NumberOfLineMarkers;

            for (var i = 0; i < numberLines; i++ )
            {
                if (_tickCountMarkers[i] != uint.MaxValue)
                    executionCount++;
            }

            var executedLines = new long[executionCount];

            var destinationIndex = 0;
            for (var i = 0; i < numberLines; i++ )
            {
                var weight = _tickCountMarkers[i];
                if (weight != uint.MaxValue)
                {
                    // Packs the marker index into the high 32 bits and the ticks into the low 32
                    // bits: index 5 with 12 ticks gives 21474836492.
                    executedLines[destinationIndex] = (((long) i) << 32) | weight;
                    destinationIndex++;
                }
            }

            return executedLines;
        }

        /// <summary>
        /// Uses the same two-pass pattern and returns the indices of true class markers in
        /// ascending order.
        /// </summary>
        public int[] GetCoveredClasses()
        {
            var coverageCount = 0;
            var numberClasses = NumberOfClassMarkers;

            for (var i = 0; i < numberClasses; i++)
            {
                if (_classCoverageMarkers[i])
                    coverageCount++;
            }

            var coveredClasses = new int[coverageCount];

            var destinationIndex = 0;
            for (var i = 0; i < numberClasses; i++)
            {
                if (_classCoverageMarkers[i])
                {
                    coveredClasses[destinationIndex] = i;
                    destinationIndex++;
                }
            }

            return coveredClasses;
        }

        public int TestPositionInMasterMap { get; private set; }

        public bool LineIsCovered(int lineMarkerIndex)
        {
            return _tickCountMarkers[lineMarkerIndex] != uint.MaxValue;
        }

        public bool ClassIsCovered(int classMarkerIndex)
        {
            return _classCoverageMarkers[classMarkerIndex];
        }

        public uint GetExecutionTimeForLine(int lineNumber)
        {
            // Returns the raw marker, so a line that never ran gives uint.MaxValue rather than 0.
            return _tickCountMarkers[lineNumber];
        }

        public int NumberOfLineMarkers => _tickCountMarkers.Length;

        public int NumberOfClassMarkers => _classCoverageMarkers.Length;

        public void MarkExecutionOfLine(int lineMarkerIndex)
        {
            _tickCountMarkers[lineMarkerIndex] = 0;
        }

        public void MarkTestLineExecutionTime(int lineMarkerIndex, uint tickCount)
        {
            var existingTickCount = _tickCountMarkers[lineMarkerIndex];
            // Follows the same rule as the shared map: the first timing replaces MaxValue and
            // later timings add to it.
            existingTickCount = (existingTickCount == uint.MaxValue) ? tickCount : existingTickCount + tickCount;
            _tickCountMarkers[lineMarkerIndex] = existingTickCount;
        }

        public void MarkCoverageOfClass(int classIndex)
        {
            _classCoverageMarkers[classIndex] = true;
        }
    }
}

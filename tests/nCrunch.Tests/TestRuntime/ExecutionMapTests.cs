/*
 * Exercises two ways of sharing data: recorders that share execution maps through memory, and a
 * pipe that carries one byte message between two ends of the same name. In the first test the
 * runner's recorder owns the maps, while a second recorder, built without specifications, writes
 * marks that the runner then pulls.
 */
using System;
using nCrunch.TestRuntime.DotNetCore;
using Xunit;

namespace nCrunch.Tests.TestRuntime
{
    public class ExecutionMapTests
    {
        /// <summary>
        /// The test runner sets the maps up; instrumented code (here a second recorder, as a child
        /// process would build it from the environment) marks lines in the same shared memory.
        /// </summary>
        [Fact]
        public void MarksFromAnyRecorderOfTheProcessLandInTheSharedMaps()
        {
            // Entries are indexed by the first argument of each Mark call, and only index 1 has a
            // map.
            var specifications = new[] { null, new ExecutionMapSpecification(1, 10, 3) };
            using (var runnerRecorder = new SharedMemoryExecutionDataRecorder(specifications))
            using (var instrumentedCodeRecorder = new SharedMemoryExecutionDataRecorder())
            {
                runnerRecorder.SetExecutionMaps(new[] { null, new TestExecutionMap(4, 10, 3) });

                instrumentedCodeRecorder.MarkExecutionOfLine(1, 2);
                instrumentedCodeRecorder.MarkTestLineExecutionTime(1, 7, 5);
                instrumentedCodeRecorder.MarkTestLineExecutionTime(1, 7, 6);
                instrumentedCodeRecorder.MarkCoverageOfClass(1, 2);
                // Index 9 lies beyond the specifications, and the assertions show that map 1 is
                // untouched by it.
                instrumentedCodeRecorder.MarkExecutionOfLine(9, 0);

                var map = runnerRecorder.PullExecutionMaps()[1];
                Assert.Equal(4, map.TestPositionInMasterMap);
                Assert.Equal(new[] { 2L << 32, (7L << 32) | 11 }, map.GetExecutedLines());
                Assert.Equal(new[] { 2 }, map.GetCoveredClasses());
            }
        }

        [Fact]
        public void PipeCarriesOneMessageAtATimeBetweenWriterAndReader()
        {
            // A fresh GUID keeps the pipe name from clashing with any other pipe.
            var pipeName = Guid.NewGuid().ToString();
            using (var reader = new MultiprocessDataPipe(pipeName, 64, false))
            using (var writer = new MultiprocessDataPipe(pipeName, 64, true))
            {
                var message = new AffinityDataPipeMessage(12, -1, new ProcessorAffinityMask(0, 0x5));
                writer.Write(message.ToBytes());
                Assert.Equal(MultiprocessDataPipe.PipeState.Full, reader.State);

                var received = AffinityDataPipeMessage.FromBytes(reader.Read());
                Assert.Equal(12, received.ProcessId);
                Assert.Equal(-1, received.ThreadId);
                Assert.Equal(0x5ul, received.AffinityMask.Mask);
                Assert.Equal(MultiprocessDataPipe.PipeState.Clear, reader.State);
            }
        }
    }
}

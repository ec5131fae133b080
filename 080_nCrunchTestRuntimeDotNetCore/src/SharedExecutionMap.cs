/*
 * Lays out one component's execution map in named shared memory: a 4-byte tick counter for each
 * source line from offset 0, then one byte for each class. The Mark methods update that memory in
 * place. SetExecutionMap and GetExecutionMap copy a whole TestExecutionMap into and out of it.
 */
using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore
{
    public unsafe class SharedExecutionMap : IDisposable
    {
        private RuntimeSharedMemory _sharedMemory;
        private int _classCoverageOffset;
        private int _testPositionInMasterMap;

        public SharedExecutionMap(ExecutionMapSpecification specification, string hostProcessId)
        {
            Specification = specification;
            // Example: 10 source lines and 3 classes put the class bytes at offset 40 and need 43
            // bytes.
            _classCoverageOffset = specification.NumberOfSourceLines * 4;
            var memoryRequirementInBytes = _classCoverageOffset + specification.NumberOfClasses;
            // Built from a fixed prefix, the host process id and the component mapping id, so maps
            // made with the same two ids open the same mapping name.
            var sharedMemoryMappingId = "NCrunch_" + hostProcessId + "_" + specification.ComponentMappingId;

            _sharedMemory = new RuntimeSharedMemory(sharedMemoryMappingId, memoryRequirementInBytes);
        }

        public void SetExecutionMap(TestExecutionMap map)
        {
            // The test position is kept only in this object, not in shared memory, so
            // GetExecutionMap returns the value last set here, or 0 if none was set.
            _testPositionInMasterMap = map.TestPositionInMasterMap;
            _sharedMemory.WriteUInt32Array(0, map.TickCountMarkers);
            _sharedMemory.WriteBoolArray(_classCoverageOffset, map.ClassCoverageMarkers);
        }

        public TestExecutionMap GetExecutionMap()
        {
            return new TestExecutionMap(
                _testPositionInMasterMap, 
                _sharedMemory.ReadUInt32Array(0, (uint) Specification.NumberOfSourceLines),
                _sharedMemory.ReadBoolArray(_classCoverageOffset, (uint) Specification.NumberOfClasses)
                );
        }

        public ExecutionMapSpecification Specification { get; }

        [DebuggerStepThrough]
        public void MarkExecutionOfLine(int lineMarkerIndex)
        {
            // Writing 0 marks the line as executed with no time charged yet.
            _sharedMemory.WriteUInt32(lineMarkerIndex * 4, 0);
        }

        [DebuggerStepThrough]
        public void MarkTestLineExecutionTime(int lineMarkerIndex, uint tickCount)
        {
            var existingTickCount = _sharedMemory.ReadUInt32(lineMarkerIndex * 4);
            // uint.MaxValue means not yet executed, so the first timing replaces it and later
            // timings add to it: MaxValue, then 5, then 3 gives 8.
            existingTickCount = (existingTickCount == uint.MaxValue) ? tickCount : existingTickCount + tickCount;
            _sharedMemory.WriteUInt32(lineMarkerIndex*4, existingTickCount);
        }

        [DebuggerStepThrough]
        public void MarkCoverageOfClass(int classIndex)
        {
            _sharedMemory.WriteByte(_classCoverageOffset + classIndex, 1);
        }

        public void Dispose()
        {
            _sharedMemory.Dispose();
        }
    }
}

/*
 * Hands out the processor lists of NUMA nodes in turn, using the map that NumaProcessorMap builds
 * once at construction.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Core.Threading
{
    public class NumaHandler
    {
        private readonly Dictionary<UInt16, List<ProcessorNumber>> _numaNodeToProcessors;
        private int _currentNumaNodeIndex;

        public NumaHandler()
        {
            _numaNodeToProcessors = NumaProcessorMap.GetNumaNodeToProcessorMap();
            _currentNumaNodeIndex = 0;
        }

        public List<ProcessorNumber> GetNextProcessorNumbers()
        {
            // Returns null when no nodes were found or the process is not 64-bit, where
            // IntPtr.Size is 4.
            if (_numaNodeToProcessors.Count == 0 || IntPtr.Size != 8)
            {
                return null;
            }

            // With a single node there is nothing to rotate between, so the result is null as
            // well.
            if (_numaNodeToProcessors.Count == 1)
            {
                return null;
            }

            var numaKeys = new List<UInt16>(_numaNodeToProcessors.Keys);
            var currentKey = numaKeys[_currentNumaNodeIndex];

            // Rotates round-robin in the dictionary's key order. With three nodes the index goes
            // 0, 1, 2 and then back to 0.
            _currentNumaNodeIndex = (_currentNumaNodeIndex + 1) % numaKeys.Count;

            return _numaNodeToProcessors[currentKey];
        }
    }
}

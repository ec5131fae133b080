/*
 * Hands out the processor lists of NUMA nodes in turn, cycling through the node map that
 * NumaProcessorMap builds once at construction.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Core.Threading
{
    public class NumaHandler
    {
        private readonly Dictionary<ushort, List<ProcessorNumber>> _numaNodeToProcessors;
        private int _currentNumaNodeIndex;

        public NumaHandler()
        {
            _numaNodeToProcessors = NumaProcessorMap.GetNumaNodeToProcessorMap();
            _currentNumaNodeIndex = 0;
        }

        public List<ProcessorNumber> GetNextProcessorNumbers()
        {
            // Returns null when there are no nodes, when the process is 32-bit, or when there is
            // only one node.
            if (_numaNodeToProcessors.Count == 0 || IntPtr.Size != 8)
                return null;

            if (_numaNodeToProcessors.Count == 1)
                return null;

            // The key list is rebuilt on every call, and the index wraps modulo the node count, so
            // with two nodes successive calls alternate between their lists.
            var retVal = new List<ushort>(_numaNodeToProcessors.Keys);

            var nextNumaNode = retVal[_currentNumaNodeIndex];
            _currentNumaNodeIndex = (_currentNumaNodeIndex + 1) % retVal.Count;

            // The stored list itself is returned, so any changes a caller makes show up in later
            // calls for that node.
            return _numaNodeToProcessors[nextNumaNode];
        }
    }
}

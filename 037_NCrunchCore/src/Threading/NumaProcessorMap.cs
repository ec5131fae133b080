/*
 * Builds a map from each NUMA node to its logical processors by calling Win32 functions from
 * kernel32. It walks every processor group and every processor slot in it, then asks which node
 * each processor belongs to.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace nCrunch.Core.Threading
{
    /// <summary>
    /// The field order and sizes follow the Win32 PROCESSOR_NUMBER layout (a WORD group, a BYTE
    /// number and a BYTE reserved), so the struct can be passed by ref to GetNumaProcessorNodeEx.
    /// </summary>
    public struct ProcessorNumber
    {
        public ushort Group;
        public byte Number;
        public byte Reserved;

        public override string ToString()
        {
            return $"{Group}:{Number}";
        }
    }

    public class NumaProcessorMap
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNumaProcessorNodeEx(ref ProcessorNumber processor, out ushort nodeNumber);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern ushort GetMaximumProcessorCount(ushort groupNumber);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern ushort GetMaximumProcessorGroupCount();

        public static Dictionary<ushort, List<ProcessorNumber>> GetNumaNodeToProcessorMap()
        {
            var numaNodeToProcessors = new Dictionary<ushort, List<ProcessorNumber>>();

            var groupCount = GetMaximumProcessorGroupCount();

            for (ushort group = 0; group < groupCount; group++)
            {
                var processorCount = GetMaximumProcessorCount(group);

                // The counter is a byte to match ProcessorNumber.Number, since processor numbers
                // within a group are small values.
                for (byte processorNumber = 0; processorNumber < processorCount; processorNumber++)
                {
                    var processor = new ProcessorNumber { Group = group, Number = processorNumber };

                    // Processors whose node lookup fails are skipped. Each node's list is created
                    // when its first processor is found.
                    if (GetNumaProcessorNodeEx(ref processor, out var node))
                    {
                        if (!numaNodeToProcessors.ContainsKey(node))
                        {
                            numaNodeToProcessors[node] = new List<ProcessorNumber>();
                        }
                        numaNodeToProcessors[node].Add(processor);
                    }
                }
            }

            // If no group or lookup succeeds, the result is empty, and NumaHandler then returns
            // null.
            return numaNodeToProcessors;
        }
    }
}

/*
 * Counts the source lines and classes in a component's mapping data, using 0 wherever the data,
 * its line map or its instrumentation output is null.
 */
using System;

namespace nCrunch.Core.Processing
{
    [Serializable]
    public class MappingItemCounts
    {
        public MappingItemCounts(ComponentMappingData componentMappingData)
        {
            SourceLineCount = componentMappingData?.SourceLineMap?.CountOfAllLines ?? 0;
            ClassCount = componentMappingData?.InstrumentationOutput?.ClassIds.Count ?? 0;
        }

        public int SourceLineCount { get; private set; }
        public int ClassCount { get; private set; }
    }
}

/*
 * Pairs a component's source line map with its instrumentation output and turns a member's source
 * line range into a per-line array of method ids.
 */
using System;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Core.Processing
{
    [Serializable]
    public class ComponentMappingData
    {
        public ComponentMappingData(ComponentSourceLineMap sourceLineMap, InstrumentationOutput instrumentationOutput)
        {
            SourceLineMap = sourceLineMap;
            InstrumentationOutput = instrumentationOutput;
        }

        public ComponentSourceLineMap SourceLineMap { get; }
        public InstrumentationOutput InstrumentationOutput { get; }

        public ulong?[] GetMethodIdsByMemberLineIndex(MemberId memberId)
        {
            var sourceLineRange = SourceLineMap.GetSourceLineRangeForCodeFile(memberId);

            if (sourceLineRange == null)
                return new ulong?[0];

            var methodIdsByMemberLineIndex = new ulong?[sourceLineRange.FileEnd - sourceLineRange.FileStart];

            if (InstrumentationOutput != null)
            {
                for (var i = sourceLineRange.FileStart; i < sourceLineRange.FileEnd; i++)
                {
                    // A slot gets a method id only where that line is flagged in SourceLines;
                    // other lines stay null.
                    if (InstrumentationOutput.SourceLines[i])
                        methodIdsByMemberLineIndex[i - sourceLineRange.FileStart] = InstrumentationOutput.ClassMethodIds[i];
                }
            }

            return methodIdsByMemberLineIndex;
        }
    }
}

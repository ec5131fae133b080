/*
 * A serializable, immutable pair of a data point's compiled line index and its member's file path,
 * passed unchanged between single and expanded filters.
 */
using System;
using nCrunch.Common.IO;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public class RdiDataPointFilterContext
    {
        public RdiDataPointFilterContext(int dataPointCompiledLineIndex, FilePath dataPointMemberFilePath)
        {
            DataPointCompiledLineIndex = dataPointCompiledLineIndex;
            DataPointMemberFilePath = dataPointMemberFilePath;
        }

        public int DataPointCompiledLineIndex { get; }

        public FilePath DataPointMemberFilePath { get; }
    }
}

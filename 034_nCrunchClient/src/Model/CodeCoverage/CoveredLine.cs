/*
 * Holds one executed line within a code member together with its execution time, plus the member
 * version the line index refers to. `MappedLineIndex` maps the index forward on read through the
 * member's line tracker before returning it. Because this is a struct, the mapping updates only
 * the copy it runs on.
 */
using System;
using nCrunch.Common;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Model.CodeCoverage
{
    public struct CoveredLine
    {
        public ModelCodeMember ModelCodeMember;
        public int LineIndex;
        public uint ExecutionTime;

        private int _codeMemberVersion;

        public CoveredLine(ModelCodeMember codeMember, int codeMemberVersion, int lineIndex, uint executionTime)
        {
            _codeMemberVersion = codeMemberVersion;
            ModelCodeMember = codeMember;
            LineIndex = lineIndex;
            ExecutionTime = executionTime;
        }

        public long ComparableLineIndex => ((long)ModelCodeMember.CodeMember.MappingId << 32) | LineIndex;

        public int MappedLineIndex
        {
            get
            {
                MapToLatestVersion();
                return LineIndex;
            }
        }

        public void MapToLatestVersion()
        {
            // The cast sits outside the try, so a code member of any other type throws to the
            // caller.
            var latestVersion = ((SnapshotComponentMember)ModelCodeMember.CodeMember).Version;

            if (_codeMemberVersion < latestVersion)
            {
                try
                {
                    LineIndex = ModelCodeMember.CodeMember.LineTracker.UpdateLineToSpecificVersion(_codeMemberVersion, latestVersion, LineIndex);
                }
                catch (Exception e)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(e);

                    ServiceLocator.Get<Common.Logging.ILogger>().LogLine(Common.Logging.LogVerbosity.Normal, "Mapping error for file: {0} {1} -> {2}", ModelCodeMember.FilePath, _codeMemberVersion, latestVersion);
                    ModelCodeMember.CodeMember.LineTracker.DumpVersioningInformation();
                }

                // The version advances even after a failed mapping, leaving the index at its
                // unmapped value.
                _codeMemberVersion = latestVersion;
            }
        }
    }
}

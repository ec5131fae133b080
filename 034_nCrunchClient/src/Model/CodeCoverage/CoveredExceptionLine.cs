/*
 * Records the line of an exception stack entry within a code member, tied to the code member
 * version it was captured against. `MapToLatestVersion` brings the line index forward to the
 * member's current version through its line tracker. If that mapping throws, the error and the
 * tracker's versioning data are logged, the old index is kept, and the version is still advanced,
 * so the failed mapping is not attempted again.
 */
using System;
using nCrunch.Common;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage
{
    public class CoveredExceptionLine
    {
        private int _codeMemberVersion;
        private ModelCodeMember _modelCodeMember;
        private int _lineIndex;
        private ExceptionStackEntry _stackEntry;

        public CoveredExceptionLine(ModelCodeMember codeMember, int codeMemberVersion, ExceptionStackEntry stackEntry)
        {
            _codeMemberVersion = codeMemberVersion;

            SetCodeMember(codeMember);
            SetStackEntry(stackEntry);
            // The starting line index comes from the stack entry itself.
            SetLineIndex(stackEntry.LineIndex);
        }

        public ModelCodeMember ModelCodeMember => _modelCodeMember;

        private void SetCodeMember(ModelCodeMember codeMember)
        {
            _modelCodeMember = codeMember;
        }

        public int LineIndex => _lineIndex;

        private void SetLineIndex(int value)
        {
            _lineIndex = value;
        }

        public ExceptionStackEntry StackEntry => _stackEntry;

        private void SetStackEntry(ExceptionStackEntry value)
        {
            _stackEntry = value;
        }

        public void MapToLatestVersion()
        {
            var latestVersion = ModelCodeMember.CodeMember.Version;

            // Mapping happens only when the member has moved on. Calling this again at the same
            // version does nothing.
            if (_codeMemberVersion < latestVersion)
            {
                try
                {
                    SetLineIndex(ModelCodeMember.CodeMember.LineTracker.UpdateLineToSpecificVersion(_codeMemberVersion, latestVersion, LineIndex));
                }
                catch (Exception e)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(e);

                    ServiceLocator.Get<Common.Logging.ILogger>().LogLine(Common.Logging.LogVerbosity.Normal, "Mapping error for file: {0} {1} -> {2}", ModelCodeMember.FilePath, _codeMemberVersion, latestVersion);
                    ModelCodeMember.CodeMember.LineTracker.DumpVersioningInformation();
                }

                _codeMemberVersion = latestVersion;
            }
        }
    }
}

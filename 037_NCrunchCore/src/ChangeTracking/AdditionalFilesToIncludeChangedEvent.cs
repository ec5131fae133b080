/*
 * Carries the sets of created, deleted and modified file paths as one shared event. The
 * constructor takes them in created, deleted, modified order, which differs from the order of the
 * properties, so arguments must be matched by position with care.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Core.ChangeTracking
{
    public class AdditionalFilesToIncludeChangedEvent : SharedEvent
    {
        public FilePath[] DeletedFiles { get; }
        public FilePath[] ModifiedFiles { get; }
        public FilePath[] CreatedFiles { get; }

        public AdditionalFilesToIncludeChangedEvent(FilePath[] createdFiles, FilePath[] deletedFiles, FilePath[] modifiedFiles)
        {
            ModifiedFiles = modifiedFiles;
            DeletedFiles = deletedFiles;
            CreatedFiles = createdFiles;
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}

/*
 * Base document model with no coverage markers; subclasses can override the virtual members.
 * InitialiseModel must run before DocumentFilePath is read, because that property dereferences the
 * stored member.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Model
{
    public class Document : IDocument
    {
        protected SnapshotComponentMember _member;

        public virtual void InitialiseModel(SnapshotComponentMember member)
        {
            _member = member;
        }

        public FilePath DocumentFilePath => _member.FilePath;

        public virtual CodeCoverage.UI.CoverageMarker GetMarkerForLine(int lineNumber)
        {
            return null;
        }

        public virtual int TotalMarkers => 0;

        public virtual void InvalidateCache()
        {
        }
    }
}

/*
 * A document in the model: initialised from a snapshot member, it serves a coverage marker per
 * line and a marker count, and its cache can be invalidated.
 */
using nCrunch.Common.IO;
using nCrunch.Core.ProjectItems;
using nCrunch.Client.Model.CodeCoverage.UI;

namespace nCrunch.Client.Model
{
    public interface IDocument
    {
        void InitialiseModel(SnapshotComponentMember member);
        CoverageMarker GetMarkerForLine(int lineNumber);
        int TotalMarkers { get; }
        void InvalidateCache();
        FilePath DocumentFilePath { get; }
    }
}

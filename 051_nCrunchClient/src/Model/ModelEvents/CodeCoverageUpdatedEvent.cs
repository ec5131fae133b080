/*
 * Carries new coverage markers for one document, either as a complete marker set or as a delta
 * set. The document path serves as both the summary and the Key.
 */
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model.ModelEvents
{
    public class CodeCoverageUpdatedEvent : SharedEvent
    {
        /// <summary>
        /// Builds a full replacement; DeltaSet stays null, so consumers can tell which constructor
        /// was used.
        /// </summary>
        public CodeCoverageUpdatedEvent(FilePath documentFilePath, CoverageMarkerSet newMarkerSet)
        {
            NewMarkerSet = newMarkerSet;
            DocumentFilePath = documentFilePath;
        }

        /// <summary>
        /// Builds an incremental update; NewMarkerSet stays null in this case.
        /// </summary>
        public CodeCoverageUpdatedEvent(FilePath documentFilePath, CoverageMarkerDeltaSet deltaSet)
        {
            DocumentFilePath = documentFilePath;
            DeltaSet = deltaSet;
        }

        public CoverageMarkerSet NewMarkerSet { get; private set; }

        public CoverageMarkerDeltaSet DeltaSet { get; private set; }

        public FilePath DocumentFilePath { get; private set; }
        protected override string GetEventSummary()
        {
            // Uses the null-tolerant conversion, so a null path still yields a summary.
            return DocumentFilePath.ToStringWithNullTolerance();
        }

        /// <summary>
        /// Returns the document path, so events for different documents have different keys and
        /// events for the same document share one.
        /// </summary>
        public override object Key
        {
            get
            {
                return DocumentFilePath;
            }
        }
    }
}

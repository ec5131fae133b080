/*
 * Immutable shared event reporting that navigation to an Rdi scope is under way at a line of a
 * document, tied to a progress activity id.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using System;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class NavigateToRdiScopeInProgressEvent : SharedEvent
    {
        public NavigateToRdiScopeInProgressEvent(FilePath documentFilePath, Guid progressActivityId, int lineIndex)
        {
            DocumentFilePath = documentFilePath;
            ProgressActivityId = progressActivityId;
            LineIndex = lineIndex;
        }

        public Guid ProgressActivityId { get; }

        public int LineIndex { get; }

        public FilePath DocumentFilePath { get; }

        /// <summary>
        /// Keyed by document path alone, so all events for one file share a key whatever their line
        /// or activity.
        /// </summary>
        public override object Key
        {
            get { return DocumentFilePath; }
        }

        protected override string GetEventSummary()
        {
            return DocumentFilePath.ToString();
        }
    }
}

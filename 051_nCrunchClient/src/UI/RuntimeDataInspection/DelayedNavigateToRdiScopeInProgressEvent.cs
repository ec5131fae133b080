/*
 * Adds no members to the in-progress navigation event; it passes all three values to its base, so
 * subscribers can tell it apart by type.
 */
using nCrunch.Common.IO;
using System;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class DelayedNavigateToRdiScopeInProgressEvent : NavigateToRdiScopeInProgressEvent 
    {
        public DelayedNavigateToRdiScopeInProgressEvent(FilePath documentFilePath, Guid progressActivityId, int lineIndex) : base(documentFilePath, progressActivityId, lineIndex)
        {
        }
    }
}

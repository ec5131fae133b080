/*
 * An event that records which components one synchronisation pass updated and the Guid naming that
 * pass; its summary lists the component names one per line.
 */
using System;

using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ComponentsSynchronisedEvent : SharedEvent
    {
        private ComponentUniqueName[] updatedComponents;

        private Guid syncId;

        public ComponentsSynchronisedEvent(ComponentUniqueName[] componentUniqueNames, Guid syncId)
        {
            // The caller's array itself is kept, so later changes to it show up in the summary.
            updatedComponents = componentUniqueNames;
            SetSyncId(syncId);
        }

        public Guid SyncId
        {
            get { return syncId; }
        }

        private void SetSyncId(Guid id)
        {
            syncId = id;
        }

        protected override string GetEventSummary()
        {
            // Two components give two lines, joined by the platform's newline.
            return updatedComponents.JoinAsStrings(Environment.NewLine);
        }
    }
}

/*
 * Routed event that carries the ids of affected class methods, along with the model component,
 * snapshot version and time of the user action; its summary gives only the id count.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ClassMethodsImpactedEvent : RoutedEvent
    {
        public ClassMethodsImpactedEvent(ModelComponent component, HashSet<ulong> classMethodIds, int snapshotVersion, DateTime userActionTimeStamp) 
        {
            // The set is kept by reference, so later changes made by the caller show here.
            ClassMethodIds = classMethodIds;
            Component = component;
            SnapshotVersion = snapshotVersion;
            UserActionTimeStamp = userActionTimeStamp;
        }

        public HashSet<ulong> ClassMethodIds { get; private set; }
        public ModelComponent Component { get; private set; }
        public int SnapshotVersion { get; private set; }
        public DateTime UserActionTimeStamp { get; private set; }

        protected override string GetEventSummary()
        {
            // Reports the number of ids rather than the ids themselves, e.g. "3" for three
            // methods.
            return ClassMethodIds.Count.ToString();
        }
    }
}

/*
 * Carries the set of class-method ids affected within one component, with the snapshot version and
 * the time of the user action that caused it. Its summary is the number of ids.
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
            ClassMethodIds = classMethodIds;
            Component = component;
            SnapshotVersion = snapshotVersion;
            UserActionTimeStamp = userActionTimeStamp;
        }

        public HashSet<ulong> ClassMethodIds { get; private set; }

        public ModelComponent Component { get; private set; }

        public int SnapshotVersion { get; private set; }

        public DateTime UserActionTimeStamp { get; private set; }

        /// <summary>
        /// Reads the set's count, so a null ClassMethodIds would throw when a summary is requested.
        /// </summary>
        protected override string GetEventSummary()
        {
            return ClassMethodIds.Count.ToString();
        }
    }
}

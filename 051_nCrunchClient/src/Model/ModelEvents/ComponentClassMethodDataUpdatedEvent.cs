/*
 * Reports that a component's class-method data was replaced. It keeps the previous data, so
 * receivers can compare it with the component's current state. It also records the snapshot
 * version and the time of the user action, and the summary is the component's DTE name.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ComponentClassMethodDataUpdatedEvent : RoutedEvent
    {
        public ComponentClassMethodDataUpdatedEvent(ModelComponent component,
            AssemblyClassMethodData previousClassMethodData,
            int snapshotVersion,
            DateTime userActionTimeStamp)
        {
            Component = component;
            PreviousClassMethodData = previousClassMethodData;
            SnapshotVersion = snapshotVersion;
            UserActionTimeStamp = userActionTimeStamp;
        }

        public ModelComponent Component { get; private set; }

        public AssemblyClassMethodData PreviousClassMethodData { get; private set; }

        public int SnapshotVersion { get; private set; }

        public DateTime UserActionTimeStamp { get; private set; }

        /// <summary>
        /// Reads Component.DteName, so Component must not be null when the summary is needed.
        /// </summary>
        protected override string GetEventSummary()
        {
            return Component.DteName;
        }
    }
}

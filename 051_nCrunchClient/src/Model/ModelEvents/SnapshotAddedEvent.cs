/*
 * Event raised when a snapshot is added to the model, carrying that snapshot. Its nested
 * serializer sends the snapshot through the context's marshaller rather than as plain data. When
 * the event has a ModelIdentifier, that identifier is passed on both write and read.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;
using nCrunch.Core;

namespace nCrunch.Client.Model.ModelEvents
{
	[RequiresEventSerializer(typeof (EventSerializer<SnapshotAddedEvent>))]
	public class SnapshotAddedEvent : ModelRelatedEvent
	{
		public SnapshotAddedEvent(ISnapshot snapshot)
		{
			Snapshot = snapshot;
		}

		public ISnapshot Snapshot { get; private set; }

		/// <summary>
		/// Left empty because the snapshot is written and read by the nested serializer.
		/// </summary>
		public override void PrepareForWire()
		{
		}

		public override void RestoreFromWire()
		{
		}

		#region Nested type: EventSerializer

		public class EventSerializer<T> : MarshalledObjectSerializer<T>
		{
			public override void SerializeMarshalledObjects(SerializationContext context, T e)
			{
				var snapshotAddedEvent = (SnapshotAddedEvent) (object) e;
				if (snapshotAddedEvent.ModelIdentifier != null)
					context.Marshaller.WriteObject(snapshotAddedEvent.Snapshot, snapshotAddedEvent.ModelIdentifier);
				else
					context.Marshaller.WriteObject(snapshotAddedEvent.Snapshot);
			}

			public override void DeserializeMarshalledObjectsInto(DeserializationContext context, T e)
			{
				var snapshotAddedEvent = (SnapshotAddedEvent) (object) e;
				// Reads back as the concrete Snapshot type and assigns it through the private
				// setter, which the nested class can reach.
				if (snapshotAddedEvent.ModelIdentifier != null)
					snapshotAddedEvent.Snapshot = context.Marshaller.ReadObject<Snapshot>(snapshotAddedEvent.ModelIdentifier);
				else
					snapshotAddedEvent.Snapshot = context.Marshaller.ReadObject<Snapshot>();
			}
		}

		#endregion
	}
}

using System;

namespace nCrunch.Common.EventPiping
{
    /// <summary>
    /// Indicates an event which is natively serialized as a byte stream
    /// </summary>
    public class PreserializedEvent : SharedEvent
    {
        /// <summary>
        /// The array is stored as given, so later changes by the caller show through EventData.
        /// </summary>
        public PreserializedEvent(byte[] eventData)
        {
            EventData = eventData;
        }

        public byte[] EventData { get; private set; }

        /// <summary>
        /// No summary text is produced for raw byte events, so callers always get null here.
        /// </summary>
        protected override String GetEventSummary()
        {
            return null;
        }
    }
}

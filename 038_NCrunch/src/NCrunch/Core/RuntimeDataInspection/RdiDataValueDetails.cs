/*
 * Holds one logged value and its log sequence, as built by RdiDataSource from a data point's
 * position. Value shows null as "(null)", but _value stays null. Serialize writes the raw value
 * and then the sequence, and Deserialize reads them back in that order, so null survives a round
 * trip.
 */
namespace nCrunch.Core.RuntimeDataInspection
{
    using Common.Serialization;
    using TestRuntime.RuntimeDataInspection;

    public class RdiDataValueDetails : ISelfSerializable
    {
        private object _value;

        public RdiDataValueDetails(object value, ulong logSequence)
        {
            _value = value;
            LogSequence = logSequence;
        }

        public object Value => _value ?? "(null)";

        public ulong LogSequence { get; private set; }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.Serialize(context, _value, null, false, false);
            context.Writer.Write(LogSequence);
        }

        public void Deserialize(DeserializationContext context)
        {
            _value = context.Serializer.Deserialize(context, null, false, false);
            LogSequence = context.Reader.ReadUInt64();
        }
    }
}

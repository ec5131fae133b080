/*
 * Writes a TimeSpan as its Int64 tick count and rebuilds it with TimeSpan.FromTicks, so the value
 * round-trips exactly, including negative spans.
 */
using System;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class TimeSpanSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type == typeof(TimeSpan);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            return TimeSpan.FromTicks(context.Reader.ReadInt64());
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            context.Writer.Write(((TimeSpan)value).Ticks);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

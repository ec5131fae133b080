/*
 * Writes a DateTime as its Int64 tick count and rebuilds it from those ticks; the Kind is not
 * written, so the value read back has Kind Unspecified.
 */
using System;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class DateTimeSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type == typeof(DateTime);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            return new DateTime(context.Reader.ReadInt64());
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            context.Writer.Write(((DateTime)value).Ticks);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

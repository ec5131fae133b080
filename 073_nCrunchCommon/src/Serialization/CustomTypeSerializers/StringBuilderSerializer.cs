/*
 * Writes a StringBuilder as the string it currently holds and builds a new StringBuilder from that
 * string on read. Only the text is kept, not the capacity or other settings.
 */
using System;
using System.Text;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class StringBuilderSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type == typeof(StringBuilder);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            return new StringBuilder(context.Reader.ReadString());
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            context.Writer.Write(((StringBuilder)value).ToString());
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

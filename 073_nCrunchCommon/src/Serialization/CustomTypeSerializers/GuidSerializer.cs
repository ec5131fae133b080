/*
 * Writes a Guid as its default string form from ToString and parses that string back with the Guid
 * string constructor, so the stream holds text rather than the sixteen raw bytes.
 */
using System;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class GuidSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type == typeof(Guid);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            return new Guid(context.Reader.ReadString());
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            context.Writer.Write(((Guid)value).ToString());
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

/*
 * Writes object[] as its length followed by each element, passing no static type to the main
 * serializer, so elements of mixed runtime types go through the same call. Reading allocates the
 * array at the written length and fills it in index order.
 */
using System;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class ObjectArraySerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type == typeof(object[]);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            // Read as signed to match Write(items.Length).
            int size = context.Reader.ReadInt32();
            object[] items = new object[size];
            for (int i = 0; i < size; i++)
                items[i] = context.Serializer.Deserialize(context, null, cacheCollectionContents);

            return items;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            object[] items = (object[])value;
            context.Writer.Write(items.Length);
            for (int i = 0; i < items.Length; i++)
                context.Serializer.Serialize(context, items[i], null, cacheCollectionContents);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

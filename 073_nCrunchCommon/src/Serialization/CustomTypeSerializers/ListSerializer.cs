/*
 * Serializes List<T> instances, matched by the name of their generic definition, as an unsigned
 * count followed by each item written with T as its static type.
 */
using System;
using System.Collections;
using System.Reflection;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class ListSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return ExecutionPlatform.IsGenericType(type) && type.GetGenericTypeDefinition().FullName.StartsWith("System.Collections.Generic.List`");
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            // Created empty through the parameterless constructor and filled with IList.Add in
            // stream order, so item order is kept.
            IList result = (IList) Activator.CreateInstance(type.ClrType);

            // Unsigned here to match the (uint) cast in Serialize; a count of zero leaves the list
            // empty.
            uint size = context.Reader.ReadUInt32();
            // T comes from the contract type, so the reader and writer must agree on the list's
            // item type.
            Type fieldType = type.ClrType.GetGenericArguments()[0];
            while (size > 0)
            {
                object item = context.Serializer.Deserialize(context, fieldType, cacheCollectionContents);
                result.Add(item);
                size--;
            }

            return result;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            int size = ((IList) value).Count;
            context.Writer.Write((uint)size);

            Type fieldType = type.ClrType.GetGenericArguments()[0];
            // An empty list writes only its zero count.
            if (size > 0)
            {
                IList items = (IList)value;
                foreach (object item in items)
                    context.Serializer.Serialize(context, item, fieldType, cacheCollectionContents);
            }
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return fieldType.GetGenericArguments();
        }
    }
}

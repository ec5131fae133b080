/*
 * Serializes Dictionary and SortedDictionary instances, matched by the name of their generic type
 * definition. The format is an unsigned entry count followed by alternating keys and values. Keys
 * are typed by the first generic argument and values by the second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class DictionarySerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return ExecutionPlatform.IsGenericType(type) &&
                   (type.GetGenericTypeDefinition().FullName.StartsWith("System.Collections.Generic.Dictionary`") ||
                    type.GetGenericTypeDefinition().FullName.StartsWith("System.Collections.Generic.SortedDictionary`"));
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            // Created through the parameterless constructor, so the rebuilt dictionary uses the
            // default comparer.
            IDictionary result = (IDictionary)Activator.CreateInstance(type.ClrType);

            // Read as unsigned to match the (uint) cast in Serialize.
            uint count = context.Reader.ReadUInt32();
            Type[] fieldTypes = type.ClrType.GetGenericArguments();

            while (count > 0)
            {
                object key = context.Serializer.Deserialize(context, fieldTypes[0], cacheCollectionContents);
                object value = context.Serializer.Deserialize(context, fieldTypes[1], cacheCollectionContents);
                // IDictionary.Add throws on a duplicate key, so a stream with repeated keys fails
                // here.
                result.Add(key, value);
                count--;
            }

            return result;
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            IDictionary dictionary = (IDictionary)value;
            int size = dictionary.Count;
            context.Writer.Write((uint)size);

            Type[] fieldTypes = type.ClrType.GetGenericArguments();
            // Keys and Values are walked side by side. Each key is paired with its own value
            // because both collections enumerate in the same order for these dictionary types.
            IEnumerator items = dictionary.Values.GetEnumerator();
            foreach (object key in dictionary.Keys)
            {
                items.MoveNext();
                context.Serializer.Serialize(context, key, fieldTypes[0], cacheCollectionContents);
                context.Serializer.Serialize(context, items.Current, fieldTypes[1], cacheCollectionContents);
            }
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return fieldType.GetGenericArguments();
        }
    }
}

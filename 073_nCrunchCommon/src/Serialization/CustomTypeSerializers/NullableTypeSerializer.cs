/*
 * Handles Nullable<T> by delegating to the main serializer with T as the static type. A nullable
 * adds no framing of its own and is written exactly like its underlying value.
 */
using System;
using System.Reflection;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class NullableTypeSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return ExecutionPlatform.IsGenericType(type) && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            Type genericType = type.ClrType.GetGenericArguments()[0];
            return context.Serializer.Deserialize(context, genericType, cacheCollectionContents);
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            Type genericType = type.ClrType.GetGenericArguments()[0];
            context.Serializer.Serialize(context, value, genericType, cacheCollectionContents);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            // Reports T, the underlying type, as the one nested type of a nullable field.
            return new [] {fieldType.GetGenericArguments()[0]};
        }
    }
}

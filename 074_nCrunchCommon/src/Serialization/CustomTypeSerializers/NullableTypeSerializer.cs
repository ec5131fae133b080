/*
 * Writes a nullable value as just its underlying value, with the inner type as the declared type,
 * and reads it back the same way. A boxed Nullable is either null or a boxed inner value, so no
 * wrapper needs to be written or rebuilt.
 */
using System;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class NullableTypeSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type.IsGenericType() && type.GetGenericTypeDefinition() == typeof( Nullable<> );
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            var genericArguments = type.ClrType.GetGenericArguments();
            var valueType = genericArguments[0];

            return context.Serializer.Deserialize(context, valueType, cacheCollectionContents);
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            var genericArguments = type.ClrType.GetGenericArguments();
            var valueType = genericArguments[0];

            context.Serializer.Serialize(context, value, valueType, cacheCollectionContents);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            // Reports the inner value type as the type this kind of field brings in.
            return new[] { fieldType.GetGenericArguments()[0] };
        }
    }
}

/*
 * Serializes a property handle as the assembly-qualified name of its declaring type plus the
 * property name, with reference handling off for both strings. Deserialize resolves the type with
 * Type.GetType and calls GetProperty by name, which finds public properties only.
 */
using System;
using System.Reflection;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class PropertyInfoSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type == typeof(PropertyInfo) || type.GetBaseType() == typeof(PropertyInfo);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            var declaringTypeName = context.Serializer.DeserializeKnownType<string>( context, objectDeserializationReferencePossible: false );
            var propertyName = context.Serializer.DeserializeKnownType<string>( context, objectDeserializationReferencePossible: false );

            // GetProperty without binding flags looks only at public properties and throws
            // AmbiguousMatchException when more than one has the name.
            return Type.GetType( declaringTypeName ).GetProperty( propertyName );
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            var property = ( (PropertyInfo)value );

            context.Serializer.SerializeKnownType<string>( context, property.DeclaringType.AssemblyQualifiedName, objectSerializationReferencePossible: false );
            context.Serializer.SerializeKnownType<string>( context, property.Name, objectSerializationReferencePossible: false );
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

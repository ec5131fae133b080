/*
 * Writes a property handle as its declaring type's assembly-qualified name and the property name,
 * and resolves it again with Type.GetType and GetProperty. GetProperty by name alone finds public
 * properties only, and no parameter types are written, so the lookup needs the name to be
 * unambiguous on that type.
 */
using System;
using System.Reflection;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class PropertyInfoSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            // Also matches types whose direct base is PropertyInfo.
            return type == typeof(PropertyInfo) || ExecutionPlatform.GetBaseType(type) == typeof(PropertyInfo);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            string declaringTypeName = context.Serializer.DeserializeKnownType<string>(context, true, false);
            string propertyName = context.Serializer.DeserializeKnownType<string>(context, true, false);
            return Type.GetType(declaringTypeName).GetProperty(propertyName);
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            PropertyInfo propertyInfo = (PropertyInfo)value;
            context.Serializer.SerializeKnownType(context, propertyInfo.DeclaringType.AssemblyQualifiedName, true, false);
            context.Serializer.SerializeKnownType(context, propertyInfo.Name, true, false);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

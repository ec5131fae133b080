/*
 * Writes a Type as its assembly-qualified name string and turns that string back into a Type
 * through BinarySerializer.ConvertTypeStringToType on read. The type must be resolvable by that
 * name where the data is read.
 */
using System;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class TypeSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type == typeof(Type);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            return BinarySerializer.ConvertTypeStringToType(context.Reader.ReadString());
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            Type instanceType = (Type)value;
            context.Writer.Write(instanceType.AssemblyQualifiedName);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

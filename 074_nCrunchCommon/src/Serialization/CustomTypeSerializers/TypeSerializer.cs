/*
 * Writes a Type as its assembly-qualified name and resolves that name back through
 * BinarySerializer.ConvertTypeStringToType, so the type's assembly must be resolvable where the
 * value is read.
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
            var typeToSerialize = (Type)value;
            context.Writer.Write(typeToSerialize.AssemblyQualifiedName);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}

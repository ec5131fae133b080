using System;

namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// Serializes a family of framework types (arrays, lists, dictionaries, reflection handles and
    /// so on) that cannot be written field by field. The contract asks each registered serializer in
    /// turn whether it applies to a type.
    /// </summary>
    public interface ICustomTypeSerializer
    {
        bool DoesApply(Type type);

        object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents);

        void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents);

        /// <summary>
        /// The types a field of this family can hold (for example a list's element type), so the
        /// contract can include them.
        /// </summary>
        Type[] IdentifyApplicableTypesFromField(Type fieldType);
    }
}

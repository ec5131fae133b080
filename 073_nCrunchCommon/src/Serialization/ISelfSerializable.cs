namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// A type that writes and reads its own fields instead of being serialized field by field. The
    /// serializer creates the instance without running a constructor and then calls Deserialize,
    /// which must read exactly what Serialize wrote, in the same order.
    /// </summary>
    public interface ISelfSerializable
    {
        void Serialize(SerializationContext context);

        void Deserialize(DeserializationContext context);
    }
}

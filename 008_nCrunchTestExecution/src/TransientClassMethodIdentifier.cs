/*
 * Names a method by two numbers, an assembly hash and a CIL metadata token, which are written to
 * and read from a serialization stream. Two identifiers are equal exactly when both numbers match.
 */
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    /// <summary>
    /// Identifies a method through its containing assembly (by assembly hash)
    /// and its CIL metadata token.
    /// </summary>
    public struct TransientClassMethodIdentifier : ISelfSerializable
    {
        public ulong AssemblyIdentityHash;
        public uint MethodCilMetadataToken;

        /// <summary>
        /// Writes the 64-bit hash, then the 32-bit token (12 bytes); Deserialize must read them in
        /// this same order.
        /// </summary>
        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(AssemblyIdentityHash);
            context.Writer.Write(MethodCilMetadataToken);
        }

        public void Deserialize(DeserializationContext context)
        {
            AssemblyIdentityHash = context.Reader.ReadUInt64();
            MethodCilMetadataToken = context.Reader.ReadUInt32();
        }

        public TransientClassMethodIdentifier(ulong assemblyIdentityHash, uint methodCilMetadataToken)
        {
            AssemblyIdentityHash = assemblyIdentityHash;
            MethodCilMetadataToken = methodCilMetadataToken;
        }

        /// <summary>
        /// The object is unboxed and compared on the same two fields as the typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            var identifier = (TransientClassMethodIdentifier) obj;
            return identifier.AssemblyIdentityHash == AssemblyIdentityHash && identifier.MethodCilMetadataToken == MethodCilMetadataToken;
        }

        public bool Equals(TransientClassMethodIdentifier other)
        {
            return other.AssemblyIdentityHash == AssemblyIdentityHash && other.MethodCilMetadataToken == MethodCilMetadataToken;
        }

        public static bool operator ==(TransientClassMethodIdentifier objectA, TransientClassMethodIdentifier objectB)
        {
            return objectA.AssemblyIdentityHash == objectB.AssemblyIdentityHash && objectA.MethodCilMetadataToken == objectB.MethodCilMetadataToken;
        }

        public static bool operator !=(TransientClassMethodIdentifier objectA, TransientClassMethodIdentifier objectB)
        {
            // The exact negation of ==, so a difference in either field is enough.
            return objectA.AssemblyIdentityHash != objectB.AssemblyIdentityHash || objectA.MethodCilMetadataToken != objectB.MethodCilMetadataToken;
        }

        public override int GetHashCode()
        {
            // Uses both fields, so values that are equal under Equals always hash alike; for
            // example, hash 7 and token 7 give 7 ^ 7 = 0.
            return AssemblyIdentityHash.GetHashCode() ^ MethodCilMetadataToken.GetHashCode();
        }

        /// <summary>
        /// Both fields are zero, so any identifier built from a zero hash and a zero token equals
        /// it.
        /// </summary>
        public static readonly TransientClassMethodIdentifier Null = new TransientClassMethodIdentifier(0, 0);
    }
}

/*
 * Identifies a method by a 64-bit assembly identity hash paired with a 32-bit metadata token, and
 * writes itself to and reads itself from a binary stream. Serialize and Deserialize must keep the
 * same field order and widths: 8 bytes, then 4. Equals and both operators compare the two fields,
 * so a default instance equals Null.
 */
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
	public struct TransientClassMethodIdentifier : ISelfSerializable
	{
		public ulong AssemblyIdentityHash;
		public uint MethodCilMetadataToken;
		/// <summary>
		/// Both fields are zero, so default(TransientClassMethodIdentifier) is equal to it.
		/// </summary>
		public static readonly TransientClassMethodIdentifier Null = new TransientClassMethodIdentifier(0ul, 0u);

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

		public override bool Equals(object obj)
		{
			if (!(obj is TransientClassMethodIdentifier))
				return false;

			var comparison = (TransientClassMethodIdentifier) obj;
			return comparison.AssemblyIdentityHash == AssemblyIdentityHash &&
				   comparison.MethodCilMetadataToken == MethodCilMetadataToken;
		}

		public bool Equals(TransientClassMethodIdentifier other)
		{
			return other.AssemblyIdentityHash == AssemblyIdentityHash &&
			       other.MethodCilMetadataToken == MethodCilMetadataToken;
		}

		public static bool operator ==(TransientClassMethodIdentifier objectA, TransientClassMethodIdentifier objectB)
		{
			return objectA.AssemblyIdentityHash == objectB.AssemblyIdentityHash &&
			       objectA.MethodCilMetadataToken == objectB.MethodCilMetadataToken;
		}

		public static bool operator !=(TransientClassMethodIdentifier objectA, TransientClassMethodIdentifier objectB)
		{
			return objectA.AssemblyIdentityHash != objectB.AssemblyIdentityHash ||
			       objectA.MethodCilMetadataToken != objectB.MethodCilMetadataToken;
		}

		public override int GetHashCode()
		{
			// XOR of the two field hashes: equal identifiers always hash alike, though different
			// pairs may collide.
			return AssemblyIdentityHash.GetHashCode() ^ MethodCilMetadataToken.GetHashCode();
		}
	}
}

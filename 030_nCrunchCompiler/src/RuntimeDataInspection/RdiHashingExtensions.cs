using nCrunch.Common;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	/// <summary>
	/// Lets the durable ids of data references be hashed from their parts.
	/// </summary>
	public static class RdiHashingExtensions
	{
		public static void AddToHash(ref this FNV64 hash, RdiDataReferenceType referenceType)
		{
			hash.AddToHash((byte) referenceType);
		}

		/// <summary>
		/// A type signature adds its type id.
		/// </summary>
		public static void AddToHash(ref this FNV64 hash, CilTypeSignature typeSignature)
		{
			hash.AddToHash(typeSignature.GetId());
		}
	}
}

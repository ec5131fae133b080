/*
 * A view over a local variables signature blob: a compressed blob length, one header byte, a
 * compressed variable count and then the type signatures. Each member copies BlobAddress before
 * advancing, so the stored address never moves. GetEnumerator returns a struct enumerator over the
 * types.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Methods
{
	public struct CilMethodVariablesSignature : IEnumerable<CilTypeSignature>
	{
		public readonly CilAddress BlobAddress;
		private readonly CilModule _module;

		public CilMethodVariablesSignature(CilAddress blobAddress, CilModule module)
		{
			BlobAddress = blobAddress;
			_module = module;
		}

		public uint SignatureDataSize
		{
			get
			{
				var addressCopy = BlobAddress;
				var size = addressCopy.ReadCompressedUInt32AndAdvance();
				addressCopy.Advance(1);
				var headerSize = addressCopy.ReadCompressedUInt32Size();
				// Blob length minus the count's size and the header byte; a 5-byte blob with a
				// one-byte count leaves 3 bytes of type data.
				return size - headerSize - 1;
			}
		}
		
		public CilAddress SignatureDataStartAddress
		{
			get
			{
				var addressCopy = BlobAddress;
				addressCopy.AdvanceOverCompressedUInt32();
				addressCopy.Advance(1);
				// Skips the count as well, landing on the first type signature.
				addressCopy.AdvanceOverCompressedUInt32();
				return addressCopy;
			}
		}

		public uint Count
		{
			get
			{
				var addressCopy = BlobAddress;
				addressCopy.AdvanceOverCompressedUInt32();
				addressCopy.Advance(1);
				return addressCopy.ReadCompressedUInt32();
			}
		}

		public CilTypeSignatureEnumerator GetEnumerator()
		{
			var addressCopy = BlobAddress;
			addressCopy.AdvanceOverCompressedUInt32();
			addressCopy.Advance(1);
			var count = addressCopy.ReadCompressedUInt32AndAdvance();
			return new CilTypeSignatureEnumerator(addressCopy, count, _module);
		}

		/// <summary>
		/// Reached only through the interface, which boxes this struct, so the boxing restriction
		/// check runs first.
		/// </summary>
		IEnumerator<CilTypeSignature> IEnumerable<CilTypeSignature>.GetEnumerator()
		{
			CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
			return GetEnumerator();
		}
	}
}

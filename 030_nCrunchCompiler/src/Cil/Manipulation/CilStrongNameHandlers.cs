/*
 * Two ways to handle a strong-name signature when an assembly is rewritten, both clearing the
 * StrongNameSigned runtime flag: one removes the signature from the CLI header and zeroes the
 * Assembly row's public key index, the other keeps the signature slot but fills it with zero
 * bytes.
 */
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public class CilStrongNameClearingHandler : ICilStrongNameHandler
	{
		public void HandleStrongNameForManipulatedAssembly(CilAssembly sourceAssembly, CilManipulatedFileContent outputFileContent, CliHeader targetFileCilHeader, CilTableStructure targetTableStructure, CilAddress assemblyNameAddress)
		{
			// Zeroing the directory's address and size drops the signature from the header.
			targetFileCilHeader.StrongNameSignatureAddress = new CilRelativeVirtualAddress(0);
			targetFileCilHeader.StrongNameSignatureSize = 0;
			targetFileCilHeader.Flags &= ~CilRuntimeFlags.StrongNameSigned;

			// The public key blob index follows 16 bytes of fixed-width fields in the Assembly
			// row. Its write width must match the target's blob index size, 2 or 4 bytes.
			var publicKeyBlobIndexAddress = assemblyNameAddress + 16;
			if (targetTableStructure.BlobHeapIndexSize == 2)
				publicKeyBlobIndexAddress.WriteUInt16(0);
			else
				publicKeyBlobIndexAddress.WriteUInt32(0);
		}
	}

	public class CilStrongNameResettingHandler : ICilStrongNameHandler
	{
		public void HandleStrongNameForManipulatedAssembly(CilAssembly sourceAssembly, CilManipulatedFileContent outputFileContent, CliHeader targetFileCilHeader, CilTableStructure targetTableStructure, CilAddress assemblyNameAddress)
		{
			// A zero signature address means the source has no signature, so nothing is changed.
			if (sourceAssembly.CliHeader.StrongNameSignatureAddress.Address == 0)
				return;

			targetFileCilHeader.Flags &= ~CilRuntimeFlags.StrongNameSigned;
			var signatureSize = sourceAssembly.CliHeader.StrongNameSignatureSize;
			// The source signature location is mapped into the output and that many bytes are
			// overwritten with zeros; the header's signature address and size are left as they
			// were.
			var targetSignatureAddress = outputFileContent.MapSourceAddressToTargetAddress(sourceAssembly.CliHeader.StrongNameSignatureAddress.TryConvertToCilAddress(sourceAssembly.PeHeaders).Value);
			for (var i = 0; i < signatureSize; i++)
			{
				targetSignatureAddress.WriteByte(0);
				targetSignatureAddress.Advance(1);
			}
		}
	}
}

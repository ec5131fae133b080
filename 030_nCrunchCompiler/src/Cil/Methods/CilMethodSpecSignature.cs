/*
 * Reads a MethodSpec instantiation blob: a leading byte, a compressed argument count, then one
 * type signature per argument. Positions are found by walking from the start each time, so a
 * lookup by index scans all earlier arguments.
 */
using System;
using System.Text;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
namespace nCrunch.Compiler.Cil.Methods
{
	public struct CilMethodSpecSignature
	{
		readonly CilAddress _address;
		private readonly CilModule _module;

		public CilMethodSpecSignature(CilModule module, CilAddress address)
		{
			_module = module;
			_address = address;
		}

		private ulong calculateId(Func<CilTypeSignature, ulong> getSignatureIdFunc)
		{
			var hash = new FNV64(2166136261UL);
			// Only a leading byte of 0x0a is accepted; any other value throws with that byte as
			// the message.
			if (_address.ReadByte() != 0x0a)
				throw new Exception(_address.ReadByte().ToString());
			
			var cursor = _address + 1; //Skip calling convention 

			for(var remainingParameters = cursor.ReadCompressedUInt32AndAdvance(); remainingParameters > 0; remainingParameters--)
			{
				var signature = new CilTypeSignature(cursor, _module);
				hash.AddToHash(getSignatureIdFunc(signature));
				cursor.Advance(signature.SizeInBytes);
			}

			return hash.Value;
		}

		public CilTypeSignature GetTypeSignatureAtIndex(uint index)
		{
			var cursor = _address + 1; //Skip calling convention
			var count = cursor.ReadCompressedUInt32AndAdvance();
			for (var i = 0; i < count; i++)
			{
				var signature = new CilTypeSignature(cursor, _module);

				if (i == index)
					return signature;

				cursor.Advance(signature.SizeInBytes);
			}

			// Reached when index is not below count, e.g. index 2 in a two-argument blob.
			throw new Exception("MethodSpec signature at index " + index + " not found.  Count = " + count);
		}

		public uint Count
		{
			// Reads the count without checking the leading byte.
			get { return (_address + 1).ReadCompressedUInt32(); }
		}

		public ulong GetImpactId()
		{
			return calculateId(t => t.GetImpactId());
		}

		public ulong GetId()
		{
			return calculateId(t => t.GetId());
		}

		public override string ToString()
		{
			var result = new StringBuilder("MethodInstantiation:");

			// Produces text such as MethodInstantiation:[a], [b].
			for (var i = 0u; i < Count; i++)
				result.Append(i > 0 ? ", [" + GetTypeSignatureAtIndex(i) + "]" : "[" + GetTypeSignatureAtIndex(i) + "]");

			return result.ToString();
		}	
	}
}

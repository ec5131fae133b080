/*
 * Decodes the value blob of one custom attribute. It pairs the blob address with the constructor
 * signature so the fixed arguments, and the named arguments after them, can be located. The blob
 * content starts with a two-byte prolog, so both argument views begin at the blob address plus 2.
 */
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilCustomAttributeValue
	{
		private readonly CilAddress _blobAddress;
		private readonly CilCustomAttribute _customAttribute;
		private readonly CilMethodSignature _constructorSignature;

		public CilCustomAttributeValue(CilAddress blobAddress, CilMethodSignature constructorSignature, CilCustomAttribute customAttribute)
		{
			_blobAddress = blobAddress;
			_customAttribute = customAttribute;
			_constructorSignature = constructorSignature;
		}

		/// <summary>
		/// True when the compressed integer read at the blob address is zero.
		/// </summary>
		public bool IsNull
		{
			get { return _blobAddress.ReadCompressedUInt32() == 0; }
		}

		public CilAttributeConstructorArguments ConstructorArguments
		{
			get { return new CilAttributeConstructorArguments(_blobAddress + 2, _constructorSignature, _customAttribute); }
		}

		public CilAttributeNamedArguments NamedArguments
		{
			get
			{
				// Named arguments have no offset of their own and start where the last fixed
				// argument ends, so all fixed arguments are walked to find it.
				CilAttributeArgument lastConstructorArgument = default(CilAttributeArgument);
				foreach (var argument in ConstructorArguments)
				{
					lastConstructorArgument = argument;
				}

				// The default argument has offset zero, meaning the loop found no fixed arguments;
				// named arguments then begin right after the prolog.
				if (lastConstructorArgument.Address.Offset == 0)
					return new CilAttributeNamedArguments(_blobAddress + 2, _constructorSignature, _customAttribute);

				return new CilAttributeNamedArguments(lastConstructorArgument.Address + lastConstructorArgument.SizeInBytes, _constructorSignature, _customAttribute);
			}
		}
	}
}

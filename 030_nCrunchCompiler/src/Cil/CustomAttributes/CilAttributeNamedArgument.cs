/*
 * Reads one named field or property setting from an attribute blob, laid out as a kind byte, a
 * type signature, a length-prefixed name and then the value. Each property works out its offset
 * from Address by adding the sizes of the parts before it, so nothing is cached and later parts
 * cost more to reach.
 */
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
    public struct CilAttributeNamedArgument
    {
        private readonly CilCustomAttribute _customAttribute;
        public readonly CilAddress Address;

        public CilAttributeNamedArgument(CilAddress argumentStartAddress, CilCustomAttribute customAttribute)
        {
            Address = argumentStartAddress;
            _customAttribute = customAttribute;
        }

        public bool IsGeneric { get { return ArgumentType.SignatureType == ElementType.Var; }}
        public CilAttributeNamedArgumentKind Kind { get { return (CilAttributeNamedArgumentKind)Address.ReadByte(); } }
        public CilTypeSignature ArgumentType { get { return new CilTypeSignature(Address + 1, _customAttribute.Module); } }
        public CilLengthPrefixedString Name { get { return new CilLengthPrefixedString(Address + 1 + ArgumentType.SizeInBytes); } }
        public CilAttributeArgument Argument { get { return new CilAttributeArgument(Address + 1 + ArgumentType.SizeInBytes + Name.SizeInBytes, _customAttribute, ArgumentType); } }

        /// <summary>
        /// Total length from the kind byte to the end of the value, used to find where the next
        /// named argument starts.
        /// </summary>
        public uint SizeInBytes
        {
            get
            {
                var argument = Argument;
                return (argument.Address.Offset + argument.SizeInBytes) - Address.Offset;
            }
        }
    }
}

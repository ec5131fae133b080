/*
 * Decodes one value in a custom attribute's binary blob, given where the value starts and the type
 * signature that says how to read it. SizeInBytes, Value and GetImpactHash each switch on the
 * element type. Fixed-width primitives are read directly, while arrays, boxed objects, enums and
 * generic parameters build nested CilAttributeArgument instances for their parts and recurse.
 * Values are packed back to back with no stored offsets, so the enumerators and the array loops
 * find each next value by adding the previous value's SizeInBytes to its address. Generic
 * parameter types are resolved through the owning attribute's generic instance signature.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.Utility.Extensions;
using nCrunch.Compiler.StaticManipulation;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
    /// <summary>
    /// A view over blob bytes that caches nothing, so each property call reads memory again and
    /// walks nested values again.
    /// </summary>
    public struct CilAttributeArgument
    {
        public readonly CilAddress Address;
        public readonly CilTypeSignature ArgumentType;
        /// <summary>
        /// The owning attribute supplies the module for reading inline type signatures and the
        /// generic instance signature used to resolve generic parameters.
        /// </summary>
        private readonly CilCustomAttribute _customAttribute;

        public CilAttributeArgument(CilAddress constructorArgumentAddress, CilCustomAttribute customAttribute, CilTypeSignature argumentType)
        {
            Address = constructorArgumentAddress;
            ArgumentType = argumentType;
            _customAttribute = customAttribute;
        }

        /// <summary>
        /// Number of bytes this value occupies in the blob, found by walking its encoding; callers
        /// add it to Address to reach the next value.
        /// </summary>
        public uint SizeInBytes
        {
            get
            {
                switch (ArgumentType.SignatureType)
                {
                    case ElementType.Array:
                    case ElementType.SzArray:
                        // Arrays begin with a 4-byte element count and their elements follow
                        // packed, so the total size is only known by sizing each element in turn.
                        var arrayElementCount = Address.ReadUInt32();

                        if (arrayElementCount == uint.MaxValue) // Null reference
                            return 4;

                        if (arrayElementCount == 0) // Empty array
                            return 4;

                        var runningAddress = Address + 4;
                        while (arrayElementCount > 0)
                        {
                            // Elements can differ in size, so each is measured at its own running
                            // address; for example, three I4 elements give 4 + 3 * 4 = 16 bytes.
                            runningAddress += new CilAttributeArgument(runningAddress, _customAttribute, ArgumentType.ArrayElementType).SizeInBytes;
                            arrayElementCount--;
                        }

                        // The result includes the 4-byte count as well as every element.
                        return runningAddress.Offset - Address.Offset;

                    case ElementType.Enum:
                        // An enum is sized as its underlying integer type.
                        return new CilAttributeArgument(Address, _customAttribute, ArgumentType.GetUnderlyingTypeForEnum()).SizeInBytes;

                    case ElementType.Object:
                    case ElementType.Boxed:
                        // Object and boxed values carry their own type signature inline, just
                        // before the value, and the total is that signature's size plus the
                        // value's size; a 1-byte signature followed by an I4 value gives 1 + 4 =
                        // 5.
                        var underlyingData = new CilTypeSignature(Address, _customAttribute.Module);
                        return new CilAttributeArgument(Address + underlyingData.SizeInBytes, _customAttribute, underlyingData).SizeInBytes + underlyingData.SizeInBytes;

                    case ElementType.String:
                    case ElementType.Class:
                    case ElementType.Type:
                        // Strings and type names are both stored as length-prefixed strings, so
                        // their size is the encoded size of that string.
                        return new CilLengthPrefixedString(Address).SizeInBytes;

                    case ElementType.ValueType:
                        return new CilAttributeArgument(Address + 1, _customAttribute, ArgumentType.GetUnderlyingTypeForEnum()).SizeInBytes;

                    case ElementType.Boolean:
                    case ElementType.I1:
                    case ElementType.U1:
                        return 1;

                    case ElementType.Char:
                    case ElementType.I2:
                    case ElementType.U2:
                        return 2;

                    case ElementType.I4:
                    case ElementType.U4:
                    case ElementType.R4:
                        return 4;

                    case ElementType.I8:
                    case ElementType.U8:
                    case ElementType.R8:
                        return 8;

                    case ElementType.Var:
                        // A generic parameter takes the size of the concrete type argument it
                        // resolves to.
                        return resolveGenericArgument().SizeInBytes;

                    default:
                        // Unhandled element types throw, so parsing stops instead of producing a
                        // size that would misplace every later value.
                        throw new NotSupportedException("Unknown element type: " + ArgumentType.SignatureType);
                }
            }
        }

        /// <summary>
        /// Content hash of this value, built with FNV64. The element type byte goes in first, then
        /// either the value's raw bytes or the hashes of its parts. Nested values contribute their
        /// own GetImpactHash results, so an array or a boxed value hashes its whole tree.
        /// </summary>
        public ulong GetImpactHash(HashGenerationContext context)
        {
            var hash = new FNV64(2166136261);

            hash.AddToHash((byte)ArgumentType.SignatureType);

            switch (ArgumentType.SignatureType)
            {
                case ElementType.Array:
                case ElementType.SzArray:
                    var arrayElementCount = Address.ReadUInt32();

                    // A null array hashes only the element type byte; otherwise the element type's
                    // impact id is added, followed by each element's hash in order.
                    if (arrayElementCount != uint.MaxValue) // Not a null reference
                    {
                        hash.AddToHash(ArgumentType.ArrayElementType.GetImpactId());

                        var elementType = ArgumentType.ArrayElementType;

                        var runningAddress = Address + 4;

                        for (int i = 0; i < arrayElementCount; i++)
                        {
                            var attributeArgument = new CilAttributeArgument(runningAddress, _customAttribute, elementType);
                            hash.AddToHash(attributeArgument.GetImpactHash(context));
                            // Each step advances by the element's SizeInBytes to reach the start
                            // of the next element.
                            runningAddress += attributeArgument.SizeInBytes;
                        }
                    }

                    break;

                case ElementType.Object:
                case ElementType.Boxed:
                    var underlyingData = new CilTypeSignature(Address, _customAttribute.Module);
                    // Mixing in the inline type's impact id makes equal bytes under different
                    // types, such as I4 and U4, hash differently.
                    hash.AddToHash(underlyingData.GetImpactId());
                    var argument = new CilAttributeArgument(Address + underlyingData.SizeInBytes, _customAttribute, underlyingData);
                    hash.AddToHash(argument.GetImpactHash(context));
                    break;

                case ElementType.String:
                case ElementType.Class:
                case ElementType.Type:
                    var stringValue = new CilString(new CilLengthPrefixedString(Address));
                    // This case returns the string hash directly, so the element type byte already
                    // added to hash is left out of the result.
                    var stringHash = stringValue.GetHash();

                    // The string hash is checked against the hashes of code file paths in the
                    // workspace.
                    if (context.CodeFilePathHashesInWorkspace.Contains(stringHash))
                        return 0; // Impact hash should not impact result

                    return stringHash;

                case ElementType.ValueType:
                case ElementType.Enum:
                    // Value types and enums hash their value as the underlying type, read at the
                    // same address.
                    hash.AddToHash(new CilAttributeArgument(Address, _customAttribute, ArgumentType.GetUnderlyingTypeForEnum()).GetImpactHash(context));
                    break;

                case ElementType.Boolean:
                case ElementType.I1:
                case ElementType.U1:
                    // Primitives hash their raw bytes at the width SizeInBytes gives them, so I4
                    // and R4 both mix in a 4-byte read.
                    hash.AddToHash(Address.ReadByte());
                    break;

                case ElementType.Char:
                case ElementType.I2:
                case ElementType.U2:
                    hash.AddToHash(Address.ReadUInt16());
                    break;

                case ElementType.I4:
                case ElementType.U4:
                case ElementType.R4:
                    hash.AddToHash(Address.ReadUInt32());
                    break;

                case ElementType.I8:
                case ElementType.U8:
                case ElementType.R8:
                    hash.AddToHash(Address.ReadUInt64());
                    break;

                case ElementType.Var:
                    // A generic parameter returns the resolved argument's hash directly, without
                    // the Var type byte.
                    return resolveGenericArgument().GetImpactHash(context);

                default:
                    throw new NotSupportedException("Unknown element type: " + ArgumentType.SignatureType);
            }

            return hash.Value;
        }

        /// <summary>
        /// Maps a generic parameter to the concrete type argument, read at the same Address, by
        /// walking the attribute type's generic instance signature up to the parameter's position.
        /// For example, parameter number 1 against type arguments int and string gives an argument
        /// read as string. A number past the last type argument throws.
        /// </summary>
        private CilAttributeArgument resolveGenericArgument()
        {
            int runningIndex = 0;

            CilTypeSignature resolvedTypeSignature = _customAttribute.ResolveGenericTypeInstanceSignature();
            var genericParameterNumber = ArgumentType.GetGenericParameterNumber();

            foreach (var type in resolvedTypeSignature.GenericSignatureTypes)
            {
                if (runningIndex == genericParameterNumber)
                    return new CilAttributeArgument(Address, _customAttribute, type);
                runningIndex++;
            }

            throw new NotSupportedException("Generic parameter number " + genericParameterNumber + " could not be resolved in type signature: " + resolvedTypeSignature);
        }

        /// <summary>
        /// Decodes the value into a .NET object. Primitives become their boxed CLR types, strings
        /// become string, Class and Type become CilUnresolvedType, and arrays become a typed Array.
        /// </summary>
        public object Value
        {
            get
            {
                switch (ArgumentType.SignatureType)
                {
                    case ElementType.Array:
                    case ElementType.SzArray:
                        var arrayElementCount = Address.ReadUInt32();

                        if (arrayElementCount == uint.MaxValue) // Null reference
                            return null;

                        var elementType = ArgumentType.ArrayElementType;
                        // The array is created with the CLR type that GetPrimitiveType gives for
                        // the element signature, and its length is the count read above.
                        var returnArray = Array.CreateInstance(elementType.GetPrimitiveType(), arrayElementCount);

                        if (arrayElementCount == 0) // Empty array
                            return returnArray;

                        var runningAddress = Address + 4;
                        for (int i = 0; i < arrayElementCount; i++)
                        {
                            var element = new CilAttributeArgument(runningAddress, _customAttribute, elementType); 
                            returnArray.SetValue(element.Value, i);
                            // Each element is decoded first, and its size is then used to step to
                            // the next element.
                            runningAddress += element.SizeInBytes;
                        }

                        return returnArray;
                            
                    case ElementType.Object:
                    case ElementType.Boxed:
                        var underlyingData = new CilTypeSignature(Address, _customAttribute.Module);
                        return new CilAttributeArgument(Address + underlyingData.SizeInBytes, _customAttribute, underlyingData).Value;

                    case ElementType.Class:
                    case ElementType.Type:
                        // Class and Type values are type names, returned without being resolved to
                        // a loaded type.
                        return new CilUnresolvedType(new CilLengthPrefixedString(Address));

                    case ElementType.String:
                        return new CilLengthPrefixedString(Address).ToString();

                    case ElementType.ValueType:
                    case ElementType.Enum:
                        return new CilAttributeArgument(Address, _customAttribute, ArgumentType.GetUnderlyingTypeForEnum()).Value;

                    // Boolean is true only for byte value 1; any other byte, including 2, reads as
                    // false.
                    case ElementType.Boolean: return Address.ReadByte() == 1;
                    case ElementType.I1: return (sbyte)Address.ReadByte();
                    case ElementType.U1: return Address.ReadByte();
                    case ElementType.Char: return (char)Address.ReadUInt16();
                    case ElementType.I2: return Address.ReadInt16();
                    case ElementType.U2: return Address.ReadUInt16();
                    case ElementType.I4: return Address.ReadInt32();
                    case ElementType.U4: return Address.ReadUInt32();
                    case ElementType.R4: return Address.ReadSingle();
                    case ElementType.R8: return Address.ReadDouble();
                    case ElementType.I8: return Address.ReadInt64();
                    case ElementType.U8: return Address.ReadUInt64();

                    case ElementType.Var:
                        return resolveGenericArgument().Value;

                    default:
                        throw new NotSupportedException("Unknown element type: " + ArgumentType.SignatureType);
                }
            }
        }
    }
}

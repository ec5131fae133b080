/*
 * Extends CilTypeSignature with a mapping from its element type to a System.Type.
 */
using System;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.Cil.Utility.Extensions
{
    public static class CilTypeSignatureExtensions
    {
        /// <summary>
        /// The .NET type that a custom attribute argument of this signature reads as (see
        /// CilAttributeArgument.Value): type arguments read as CilUnresolvedType, and enums as
        /// their underlying type.
        /// </summary>
        public static Type GetPrimitiveType(this CilTypeSignature signature)
        {
            // Each primitive element type maps one to one onto its C# counterpart.
            switch (signature.SignatureType)
            {
                case ElementType.Boolean: return typeof(bool);
                case ElementType.Char: return typeof(char);
                case ElementType.I1: return typeof(sbyte);
                case ElementType.U1: return typeof(byte);
                case ElementType.I2: return typeof(short);
                case ElementType.U2: return typeof(ushort);
                case ElementType.I4: return typeof(int);
                case ElementType.U4: return typeof(uint);
                case ElementType.I8: return typeof(long);
                case ElementType.U8: return typeof(ulong);
                case ElementType.R4: return typeof(float);
                case ElementType.R8: return typeof(double);
                case ElementType.String: return typeof(string);

                case ElementType.Class:
                case ElementType.Type:
                    return typeof(CilUnresolvedType);

                // The underlying type's signature is mapped again. For example, an enum over int
                // resolves to an I4 signature and yields typeof(int).
                case ElementType.ValueType:
                case ElementType.Enum:
                    return signature.GetUnderlyingTypeForEnum().GetPrimitiveType();

                // Every other element type, such as SzArray or Object, falls back to
                // typeof(object).
                default:
                    return typeof(object);
            }
        }
    }
}

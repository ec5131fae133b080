/*
 * Computes 64-bit FNV type ids from a type's name, its namespace and its enclosing type, whether
 * the input is a reflection Type, plain strings or a metadata definition. All overloads start from
 * the same seed and hash the name first, so the same inputs given in the same order produce the
 * same id. CilTypeReference.GetId uses the same seed and order as the overload that takes an
 * enclosing type.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public static class CilTypeIdGenerator
    {
        public static ulong GenerateTypeId(Type type)
        {
            // Every overload, and CilTypeReference.GetId, starts from this seed; changing it in
            // one place would make ids from different sources stop matching.
            var hash = new FNV64(2166136261ul);

            new CilNullTerminatedString(type.Name).Hash(ref hash);

            // For a nested type, the declaring type's id is folded in recursively in place of the
            // namespace.
            if (type.IsNested)
                hash.AddToHash(GenerateTypeId(type.DeclaringType));
            else
                new CilNullTerminatedString(type.Namespace).Hash(ref hash);

            return hash.Value;
        }

        public static ulong GenerateTypeId(string typeNamespace, string typeName)
        {
            var hash = new FNV64(2166136261ul);

            new CilNullTerminatedString(typeName).Hash(ref hash);
            new CilNullTerminatedString(typeNamespace).Hash(ref hash);

            return hash.Value;
        }

        /// <summary>
        /// The string is split at its last dot. For example, "System.Collections.List" becomes
        /// namespace "System.Collections" and name "List", and a string with no dot becomes an
        /// empty namespace with the whole string as the name.
        /// </summary>
        public static ulong GenerateTypeId(string fullTypeName)
        {
            var lastIndexOfDot = fullTypeName.LastIndexOf('.');
            var typeNamespace = lastIndexOfDot >= 0 ? fullTypeName.Substring(0, lastIndexOfDot) : string.Empty;
            var typeName = fullTypeName.Substring(lastIndexOfDot + 1);

            return GenerateTypeId(typeNamespace, typeName);
        }

        /// <summary>
        /// The enclosing type's id is hashed after the namespace, in the same order that
        /// CilTypeReference.GetId uses.
        /// </summary>
        public static ulong GenerateTypeId(CilTypeDefinition enclosingType, string typeNamespace, string typeName)
        {
            var hash = new FNV64(2166136261ul);

            new CilNullTerminatedString(typeName).Hash(ref hash);
            new CilNullTerminatedString(typeNamespace).Hash(ref hash);
            hash.AddToHash(enclosingType.GetId());

            return hash.Value;
        }
    }
}

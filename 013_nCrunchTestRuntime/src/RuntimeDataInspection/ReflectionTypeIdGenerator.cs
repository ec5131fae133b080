/*
 * Turns a type's name and namespace into a 64-bit hash id with FNV64, chaining nested types to
 * their declaring type's id instead of a namespace.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [DebuggerStepThrough]
    public static class ReflectionTypeIdGenerator
    {
        /// <summary>
        /// Reused per thread so each string does not need its own allocation.
        /// </summary>
        [ThreadStatic] private static byte[] _utfConversionBuffer;

        internal static void addStringToHashAsUTF8(ref FNV64 hash, string str)
        {
            if (str == null || str.Length == 0)
                return;
            // Three bytes per UTF-16 char covers the largest UTF-8 output; null and empty strings
            // add nothing, so a null namespace hashes like an empty one.
            var requiredSize = str.Length*3;
            if (_utfConversionBuffer == null || _utfConversionBuffer.Length < requiredSize)
                _utfConversionBuffer = new byte[requiredSize];
            var usedSize = Encoding.UTF8.GetBytes(str, 0, str.Length, _utfConversionBuffer, 0);
            hash.AddToHash(_utfConversionBuffer, usedSize);
        }

        public static ulong GenerateTypeId(Type type)
        {
            var hash = new FNV64(2166136261);
            addStringToHashAsUTF8(ref hash, type.Name);
            if (type.IsNested)
                hash.AddToHash(GenerateTypeId(type.DeclaringType));
            else
                addStringToHashAsUTF8(ref hash, type.Namespace);
            return hash.Value;
        }

        /// <summary>
        /// Hashes name then namespace in the same order as the Type overload, so it matches that
        /// overload for non-nested types.
        /// </summary>
        public static ulong GenerateTypeId(string typeNamespace, string typeName)
        {
            var hash = new FNV64(2166136261);
            addStringToHashAsUTF8(ref hash, typeName);
            addStringToHashAsUTF8(ref hash, typeNamespace);
            return hash.Value;
        }
    }
}

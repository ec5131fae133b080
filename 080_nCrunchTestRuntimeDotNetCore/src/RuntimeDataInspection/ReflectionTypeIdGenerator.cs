/*
 * Produces 64-bit FNV type ids from a type's UTF-8 name plus either its namespace or, for nested
 * types, its declaring type's id. The ids therefore depend only on names.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Text;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public static class ReflectionTypeIdGenerator
	{
		[ThreadStatic]
		private static byte[] _utfConversionBuffer;

		internal static void addStringToHashAsUTF8(ref FNV64 hash, string str)
		{
			// Null or empty strings add nothing, so a type with no namespace hashes only its name.
			if (string.IsNullOrEmpty(str))
			{
				return;
			}

			// Sized for the worst case the UTF-8 encoder can produce for this many chars.
			var maxByteCount = Encoding.UTF8.GetMaxByteCount(str.Length);

			// The thread-static buffer only grows, and each thread reuses its own buffer without
			// locking.
			if (_utfConversionBuffer == null || _utfConversionBuffer.Length < maxByteCount)
			{
				_utfConversionBuffer = new byte[maxByteCount];
			}

			var byteCount = Encoding.UTF8.GetBytes(str, 0, str.Length, _utfConversionBuffer, 0);
			hash.AddToHash(_utfConversionBuffer, byteCount);
		}

		public static ulong GenerateTypeId(Type type)
		{
			var hash = new FNV64(2166136261);
			// Type.Name of a generic type omits its arguments, so List<int> and List<string> share
			// an id.
			addStringToHashAsUTF8(ref hash, type.Name);
			if (type.IsNested)
			{
				hash.AddToHash(GenerateTypeId(type.DeclaringType));
			}
			else
			{
				addStringToHashAsUTF8(ref hash, type.Namespace);
			}

			return hash.Value;
		}

		public static ulong GenerateTypeId(string typeNamespace, string typeName)
		{
			var hash = new FNV64(2166136261);
			addStringToHashAsUTF8(ref hash, typeName);
			addStringToHashAsUTF8(ref hash, typeNamespace);
			return hash.Value;
		}
	}
}

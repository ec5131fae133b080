/*
 * Finds manifest resources by type and name. When the standard lookup fails for a type in this
 * assembly, it searches an encoded index resource for a resource whose name has the requested
 * suffix and matches stored hashes of the type name and the name prefix.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

internal static class ManifestResourceUtilities
{
	private static readonly Assembly OwnAssembly;

	static ManifestResourceUtilities()
	{
		OwnAssembly = typeof(ManifestResourceUtilities).Assembly;
	}

	/// <summary>
	/// The index search runs only when the normal lookup returns null and the type belongs to this
	/// assembly.
	/// </summary>
	internal static Stream GetManifestResourceStream(Assembly assembly, Type type, string name)
	{
		Stream stream = assembly.GetManifestResourceStream(type, name);
		if (stream != null)
		{
			return stream;
		}
		if (assembly == null || type == null || name == null)
		{
			return stream;
		}
		if (type.Assembly != OwnAssembly)
		{
			return stream;
		}
		string resourceName = FindResourceName(assembly, type, name);
		if (resourceName != null)
		{
			stream = assembly.GetManifestResourceStream(resourceName);
		}
		return stream;
	}

	/// <summary>
	/// XORs the byte with mask and a value derived from the counter, then advances the counter.
	/// Bytes must therefore be decoded in stream order. For example, with counter 5 the XOR is 5 ^
	/// (1 &lt;&lt; 3) = 13, and the counter becomes 6.
	/// </summary>
	private static byte DecodeByte(byte value, ref byte counter, byte mask)
	{
		value = (byte)(value ^ mask ^ (counter ^ ((counter & 1) << (2 + counter & 3))));
		counter = (byte)(counter + 1);
		return value;
	}

	private static byte DecodeByte(int value, ref byte counter, byte mask)
	{
		return DecodeByte((byte)value, ref counter, mask);
	}

	/// <summary>
	/// Jenkins one-at-a-time hash over the UTF-16 bytes of the string.
	/// </summary>
	private static int ComputeHash(string value)
	{
		uint num = 0u;
		byte[] bytes = System.Text.Encoding.Unicode.GetBytes(value);
		foreach (byte b in bytes)
		{
			num += b;
			num += num << 10;
			num ^= num >> 6;
		}
		num += num << 3;
		num ^= num >> 11;
		num += num << 15;
		return (int)num;
	}

	/// <summary>
	/// Only kind 1 hashes the string. Any other kind returns a constant, so a record using it
	/// matches on that constant alone.
	/// </summary>
	private static int ComputeHash(byte hashKind, string value)
	{
		int result = 1282383;
		switch (hashKind)
		{
		case 1:
			return ComputeHash(value);
		default:
			return result;
		}
	}

	private static string FindResourceName(Assembly assembly, Type type, string name)
	{
		if ((object)type == null || name == null)
		{
			return null;
		}
		Stream indexStream = OwnAssembly.GetManifestResourceStream(EncryptedStrings.Get(-950062543));
		if (indexStream == null)
		{
			return null;
		}
		string result = null;
		using (indexStream)
		{
			string typeName = type.FullName;
			if (typeName != null)
			{
				// Nested type names are cut at '+', so the index is searched by the outermost
				// type.
				int nestedIndex = typeName.IndexOf('+');
				if (nestedIndex != -1)
				{
					typeName = typeName.Substring(0, nestedIndex);
				}
				byte[] header = new byte[6];
				// Five header bytes are read into positions 1 to 5 and mixed into the single byte
				// mask.
				indexStream.Read(header, 1, 5);
				byte mask = (byte)((uint)(header[1] | 0x12 ^ (uint)(header[3] + header[2])) + (header[2] >> 3) | (uint)(header[5] << 2) + (uint)(header[3] ^ 0x38) | (uint)header[1] & 0xFFFFFFFCu ^ (uint)(header[4] << 7));
				string[] resourceNames = GetResourceNames(assembly);
				if (resourceNames == null || resourceNames.Length == 0)
				{
					return null;
				}
				byte counter = 5;
				while (true)
				{
					byte low = DecodeByte(indexStream.ReadByte(), ref counter, mask);
					byte high = DecodeByte(indexStream.ReadByte(), ref counter, mask);
					// Each record holds a 2-byte length and a type byte. Type 2 ends the index
					// without a match.
					short recordLength = (short)(low | (high << 8));
					byte recordType = DecodeByte(indexStream.ReadByte(), ref counter, mask);
					if (recordType == 2)
					{
						break;
					}
					// The stored length counts one more byte than follows the type byte.
					recordLength--;
					byte[] record = null;
					switch (recordType)
					{
					case 1:
					{
						int recordEnd = recordLength + 3;
						record = new byte[recordEnd];
						// Read at offset 3, so the field offsets used below start at 3.
						indexStream.Read(record, 3, recordLength);
						for (int index = 3; index != recordEnd; index++)
						{
							record[index] = DecodeByte(record[index], ref counter, mask);
						}
						break;
					}
					default:
						indexStream.Seek(recordLength, SeekOrigin.Current);
						// Skipped bytes still advance the counter, which keeps later decoding in
						// step.
						counter = (byte)(counter + recordLength);
						break;
					}
					switch (recordType)
					{
					case 1:
					{
						int typeNameLength = record[15] | (record[13] << 8);
						// Candidates are checked only after the type name's length and hash match.
						// A candidate must have '.' right after a prefix of the stored length, end
						// with name, have exactly that total length, and have a prefix hash that
						// matches.
						if (typeName.Length == typeNameLength)
						{
							byte typeHashKind = record[10];
							int typeHash = ComputeHash(typeHashKind, typeName);
							int expectedTypeHash = record[16] | (record[8] << 8) | (record[12] << 16) | (record[14] << 24);
							if (typeHash == expectedTypeHash)
							{
								int prefixLength = record[3] | (record[4] << 8);
								byte prefixHashKind = record[6];
								int expectedPrefixHash = record[5] | (record[7] << 8) | (record[9] << 16) | (record[11] << 24);
								string[] candidates = resourceNames;
								foreach (string candidate in candidates)
								{
									if (candidate.Length > prefixLength && candidate[prefixLength] == '.' && candidate.EndsWith(name, StringComparison.InvariantCulture))
									{
										string prefix = candidate.Substring(0, prefixLength);
										int prefixHash = ComputeHash(prefixHashKind, prefix);
										if (prefixHash == expectedPrefixHash && candidate.Length == prefixLength + 1 + name.Length)
										{
											result = candidate;
											return result;
										}
									}
								}
							}
						}
						break;
					}
					}
				}
				return null;
			}
		}
		return result;
	}

	internal static Bitmap LoadBitmap(Type type, string name)
	{
		// The stream stays open because the bitmap reads from it for its whole lifetime.
		Stream stream = GetManifestResourceStream(type.Module.Assembly, type, name);
		{
			if (stream == null)
			{
				// With no stream found, the Bitmap(Type, string) constructor does its own resource
				// lookup.
				return new Bitmap(type, name);
			}
			return new Bitmap(stream);
		}
	}

	internal static string[] GetResourceNames(Assembly assembly)
	{
		string[] manifestResourceNames = assembly.GetManifestResourceNames();
		return manifestResourceNames;
	}
}

/*
 * Returns strings by integer id, decoding them from a resource embedded in the executing assembly
 * and caching the results. The static constructor classifies the code that first touched the class
 * from a stack trace and folds that result into s_seed. The first Decrypt call opens the resource,
 * reads its key header and derives s_key from s_seed, the result of aq.oc() and a hash loop over a
 * KeySequence. Each lookup then seeks to a position derived from the id and key, reads and decodes
 * one entry, and stores it in StringCache. Get takes the cache lock before calling Decrypt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static partial class EncryptedStrings
{
	/// <summary>
	/// Written only by the static constructor. The first reader initialization reads it into the
	/// key and then resets it to zero.
	/// </summary>
	private static int s_seed;

	/// <summary>
	/// Null before the first decode, and null again once the cache reaches its release count.
	/// Decrypt tests it to decide whether to run initialization.
	/// </summary>
	private static BinaryResourceReader s_reader;

	/// <summary>
	/// Null when the assembly has no public key token. Otherwise it feeds the extra XOR pass over
	/// each decoded entry.
	/// </summary>
	private static byte[] s_publicKeyToken;

	/// <summary>
	/// Collects the results of the caller checks made during initialization. It is later compared
	/// with fixed values to choose the short fixed reply, the token pass, the ASCII path and the
	/// numeric fallback.
	/// </summary>
	private static int s_state;

	/// <summary>
	/// Stays valid while s_reader is open, so lookups after the first skip key derivation.
	/// </summary>
	private static int s_key;

	/// <summary>
	/// Caller category flags OR-ed in by the static constructor. Decrypt masks them during
	/// initialization and forces s_state to a fixed value when none of the masked bits are set.
	/// </summary>
	private static aa s_flags;

	/// <summary>
	/// Set when the resource header gives a nonzero length. All entries then use this one key, and
	/// no per-entry key is read.
	/// </summary>
	private static byte[] s_sharedKey;

	/// <summary>
	/// Per-entry key length used when no shared key exists. A value of -1 means each entry stores
	/// its own length before its key bytes.
	/// </summary>
	private static short s_keyLength;

	private static StringCache s_cache;

	[MethodImpl(MethodImplOptions.NoInlining)]
	static EncryptedStrings()
	{
		int seed = -2125220274;
		int offset = seed + 920480124;
		s_cache = new StringCache((seed ^ 962762156) - offset);
		// Two frames are skipped first. If that leaves no frame, a full trace is taken and frame 1
		// is used instead, and frameIndex records which frame was chosen for
		// IsCalledFromSignedAssembly.
		int skipFrames = 2;
		StackTrace stackTrace = new StackTrace(skipFrames, fNeedFileInfo: false);
		skipFrames -= 2;
		StackFrame frame = stackTrace.GetFrame(skipFrames);
		int frameIndex = skipFrames;
		if (frame == null)
		{
			stackTrace = new StackTrace();
			frameIndex = 1;
			frame = stackTrace.GetFrame(frameIndex);
		}
		int check = -~-~~-(-~-~~(seed + -651540644 + offset)) ^ -~~-~-~-~(-691506143 - seed ^ offset);
		MethodBase method = frame != null ? frame.GetMethod() : null;
		if (frame != null)
		{
			check ^= -~-~~-(-~-~~(-1279186454 + seed + offset));
		}
		Type callerType = method != null ? method.DeclaringType : null;
		// The caller falls into one of three categories: declared on RuntimeMethodHandle, having
		// no declaring type, or anything else. Each category ORs its own flag into s_flags and
		// XORs its own value into check.
		if (callerType == typeof(RuntimeMethodHandle))
		{
			s_flags = aa.RuntimeInvoke | s_flags;
			check ^= (962761919 ^ seed) - offset + skipFrames;
		}
		else if (callerType == null)
		{
			// With no declaring type, the frame one beyond the caller decides the category, based
			// on its assembly's public key token.
			if (IsCalledFromSignedAssembly(stackTrace, frameIndex))
			{
				check ^= ~-(-~~-~-~-~(-920488928 - seed ^ offset)) - skipFrames;
				s_flags = aa.KnownCaller | s_flags;
			}
			else
			{
				s_flags = aa.UnknownCaller | s_flags;
				check ^= -~~-(-~-~~(920443079 + seed - offset));
			}
		}
		else
		{
			s_flags |= aa.KnownCaller;
			check ^= -~-~-~-~~-~(-920488926 - seed ^ offset) - skipFrames;
		}
		// Added rather than assigned, and consumed when the key is first derived, so the caller
		// category changes the key.
		s_seed = check + s_seed;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string Get(int id)
	{
		// The cache is also the lock object, so decoding, cache writes and the reader reset all
		// run under it.
		lock (s_cache)
		{
			string text = s_cache.Get(id);
			if (text != null)
			{
				return text;
			}
			return Decrypt(id, cache: true);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string Decrypt(int id, bool cache)
	{
		int baseValue = 757669347;
		int offset = baseValue + -316262951;
		string text = null;
		// The loop repeats only for redirect entries, which replace id and decode the new entry.
		while (true)
		{
			int key;
			if (s_reader == null)
			{
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				s_state |= 1199628065 - baseValue ^ offset;
				// The resource name is built two characters at a time, from the high and low 16
				// bits of each computed int.
				StringBuilder builder = new StringBuilder();
				int nameChars = baseValue + -661606811 + offset;
				builder.Append((char)(nameChars >> 16)).Append((char)nameChars);
				nameChars = 1736151459 - baseValue - offset;
				builder.Append((char)nameChars).Append((char)(nameChars >> 16));
				nameChars = 392326749 ^ baseValue ^ offset;
				builder.Append((char)nameChars).Append((char)(nameChars >> 16));
				nameChars = 853142057 - baseValue + offset;
				builder.Append((char)(nameChars >> 16)).Append((char)nameChars);
				nameChars = baseValue + 220681693 - offset;
				builder.Append((char)nameChars).Append((char)(nameChars >> 16));
				nameChars = 1735692698 - baseValue ^ offset;
				builder.Append((char)(nameChars >> 16)).Append((char)nameChars);
				nameChars = 220616153 + baseValue - offset;
				builder.Append((char)nameChars).Append((char)(nameChars >> 16));
				Stream stream = executingAssembly.GetManifestResourceStream(builder.ToString());
				// Repeats the constructor's stack check, but folds the outcome into s_state
				// instead of s_seed.
				int skipFrames = 2;
				StackTrace stackTrace = new StackTrace(skipFrames, fNeedFileInfo: false);
				s_state ^= 929453849 ^ baseValue ^ offset | skipFrames;
				skipFrames -= 2;
				StackFrame frame = stackTrace.GetFrame(skipFrames);
				int frameIndex = skipFrames;
				if (frame == null)
				{
					stackTrace = new StackTrace();
					frameIndex = 1;
					frame = stackTrace.GetFrame(frameIndex);
				}
				MethodBase method = frame != null ? frame.GetMethod() : null;
				s_state ^= skipFrames + (316263079 - baseValue + offset);
				Type callerType = method != null ? method.DeclaringType : null;
				if (frame == null)
				{
					s_state ^= baseValue + -316478164 ^ offset;
				}
				bool suspicious = callerType == typeof(RuntimeMethodHandle);
				s_state ^= (baseValue ^ 929450431) - offset;
				if (!suspicious)
				{
					suspicious = callerType == null;
					if (suspicious)
					{
						if (IsCalledFromSignedAssembly(stackTrace, frameIndex))
						{
							suspicious = false;
						}
						else
						{
							s_state ^= 316482234 - baseValue + offset;
						}
					}
				}
				if (suspicious == (stackTrace != null))
				{
					s_state ^= 32;
				}
				s_state ^= -316256449 + baseValue - offset | 1 + skipFrames;
				s_reader = new BinaryResourceReader(stream);
				// A nonzero first value is the byte count of a shared key. Zero means the next
				// Int16 sets s_keyLength instead.
				short sharedKeyLength = (short)(s_reader.ReadInt16() ^ (short)(-~-~-~~-~(1199083777 - baseValue ^ offset)));
				if (sharedKeyLength == 0)
				{
					s_keyLength = (short)(s_reader.ReadInt16() ^ (short)(-~~-(-~~-(-~~((baseValue ^ -929455879) + offset)))));
				}
				else
				{
					s_sharedKey = s_reader.ReadBytes(sharedKeyLength);
				}
				AssemblyName assemblyName = GetAssemblyName(executingAssembly);
				s_publicKeyToken = GetPublicKeyToken(assemblyName);
				// s_seed is zeroed here, so a later re-initialization derives the key without the
				// constructor's contribution.
				key = s_seed;
				s_seed = 0;
				long ticks = aq.oc();
				key ^= (int)(uint)ticks;
				key ^= -10981410 + baseValue ^ offset;
				int mixed = -1404101050 - baseValue - offset + key ^ (baseValue + 1722200668 ^ offset);
				int hash = ((-929440494 ^ baseValue) + offset) * mixed % (baseValue + -288521274 - offset);
				int accumulator = 0;
				int seedValue = hash;
				// The sequence is seeded with hash and walked to its end. For each element c, hash
				// ^= (accumulator - c) << 2 is applied and then accumulator += hash >> 3. The
				// finally block calls a method on the enumerator whenever it is non-null, even if
				// the loop throws.
				al<int> sequence = new KeySequences.KeySequence(baseValue ^ -929451615 | offset) { SeedArgument = seedValue };
				bg<int> enumerator = sequence.__nc9ebad42f727e58ab2289e87();
				try
				{
					while (((ah)enumerator).__n38aa3ac46a86eebf17580172())
					{
						int current = enumerator.__n38aa3ac46a86eebf17580172();
						hash ^= accumulator - current << 2;
						accumulator += hash >> 3;
					}
				}
				finally
				{
					if (enumerator != null)
					{
						enumerator.__n9fd87c13d483ff0e5f4a46ed();
					}
				}
				int hashResult = hash;
				key ^= -~~-~-~-~(baseValue + 1587475616 + offset);
				key = hashResult + key;
				s_key = key;
				s_state = s_state & (1121569457 - baseValue ^ offset) ^ (929461155 ^ baseValue) - offset;
				if (((int)s_flags & -~~-~-~-(-~~(baseValue + -1199075761 + offset))) == 0)
				{
					s_state = baseValue ^ 929490405 ^ offset;
				}
			}
			else
			{
				key = s_key;
			}
			// When s_state matches this value, a fixed three-character string is returned and
			// nothing is read.
			if (s_state == baseValue + -316218989 - offset)
			{
				text = new string(new char[3]
				{
					(char)(316263039 - baseValue + offset),
					'0',
					(char)((baseValue ^ 929450487) - offset)
				});
				return text;
			}
			// The entry offset depends on both id and key, so the same id maps to a different
			// position under a different key.
			int position = id ^ (baseValue + -985234450 ^ offset) ^ key;
			position ^= (baseValue ^ -1068662181) + offset;
			s_reader.GetStream().Position = position;
			byte[] entryKey;
			if (s_sharedKey != null)
			{
				entryKey = s_sharedKey;
			}
			else
			{
				short keyLength = ((s_keyLength == -1) ? ((short)(s_reader.ReadInt16() ^ 1199097045 - baseValue - offset ^ position)) : s_keyLength);
				if (keyLength == 0)
				{
					entryKey = null;
				}
				else
				{
					entryKey = s_reader.ReadBytes(keyLength);
					// Each key byte is XORed with one byte of s_key, chosen by i mod 4. For
					// example, i = 5 gives 3 & 5 = 1, a shift of 8, and so the second-lowest byte.
					for (int i = 0; i != entryKey.Length; i++)
					{
						entryKey[i] ^= (byte)(s_key >> ((3 & i) << 3));
					}
				}
			}
			int header = s_reader.ReadInt32() ^ position ^ -~-~-~~-~(-967269199 + baseValue + offset) ^ key;
			// This header value marks a redirect. The next four bytes give a replacement id: byte
			// 2 supplies bits 0 to 7, byte 0 bits 8 to 15, byte 3 bits 16 to 23 and byte 1 bits 24
			// to 31. That value is XORed with the negated key-derived id.
			if (header == (baseValue ^ -929451615 | offset))
			{
				byte[] redirect = s_reader.ReadBytes(4);
				id = 84456408 - baseValue + offset ^ key;
				id = (redirect[2] | (redirect[3] << 16) | (redirect[0] << 8) | (redirect[1] << 24)) ^ -id;
				text = s_cache.Get(id);
				if (text != null)
				{
					return text;
				}
				// On a cache miss the loop decodes the replacement entry, which is then cached
				// under the replacement id.
				continue;
			}
			// Three header bits are flags: ASCII text, compressed data and do not cache. After
			// masking, the rest of the header is the byte length of the entry.
			bool isAscii = (header & baseValue + 1831220697 - offset) != 0;
			bool isCompressed = (header & 1390004775 - baseValue + offset) != 0;
			bool skipCache = (header & (baseValue ^ 392580703) - offset) != 0;
			header &= 1121569318 - baseValue ^ offset;
			byte[] keyBytes = entryKey;
			// ReadBytes can return fewer bytes than requested at the end of the stream, so
			// dataLength, not header, bounds the cipher loop.
			byte[] data = s_reader.ReadBytes(header);
			byte keyByte = keyBytes[1];
			int dataLength = data.Length;
			// Addition binds tighter than XOR here. With dataLength 5 and keyByte 0, previous is
			// 16 ^ 7 = 23.
			byte previous = (byte)(11 + dataLength ^ keyByte + 7);
			uint cipherState = (keyBytes[0] | ((uint)keyBytes[2] << 8)) + ((uint)previous << 3);
			int index = 0;
			ushort bits = 0;
			while (index < dataLength)
			{
				// The linear congruential state advances once every two bytes. Its high 16 bits
				// supply the low keystream byte first and the high byte second.
				if ((index & 1) == 0)
				{
					cipherState = cipherState * (uint)(-1198861730 + baseValue + offset) + (uint)(1201606754 - baseValue - offset);
					bits = (ushort)(cipherState >> 16);
				}
				byte lowBits = (byte)bits;
				bits >>= 8;
				byte current = data[index];
				data[index] = (byte)(current ^ keyByte ^ previous + 3 ^ lowBits);
				index++;
				// previous keeps the encrypted byte, not the decoded one, so each output byte
				// depends on the byte before it in the entry data.
				previous = current;
			}
			byte[] decoded = data;
			// The token pass runs when the non-null test on the token gives the same result as the
			// s_state comparison.
			if ((s_publicKeyToken != null) != !(s_state == (baseValue + -315703977 ^ offset)))
			{
				for (int j = 0; j < header; j++)
				{
					byte tokenByte = s_publicKeyToken[j & 7];
					// Rotates the token byte left by 3 within eight bits. For example, 0x81
					// becomes 0x0C.
					tokenByte = (byte)((tokenByte << 3) | (tokenByte >> 5));
					decoded[j] = (byte)(decoded[j] ^ tokenByte);
				}
			}
			int check = s_state - 12;
			byte[] output;
			int outputLength;
			if (!isCompressed)
			{
				output = decoded;
				outputLength = header;
			}
			else
			{
				// Compressed entries begin with a 4-byte output length whose byte order is
				// shuffled. Decompression starts after those four bytes.
				outputLength = decoded[2] | (decoded[0] << 16) | (decoded[3] << 8) | (decoded[1] << 24);
				output = new byte[outputLength];
				Decompress(decoded, 4, output);
			}
			// The ASCII path widens each byte to one char. Otherwise the bytes are read as UTF-16
			// little-endian.
			if (isAscii && check == 317870753 - baseValue + offset)
			{
				char[] characters = new char[outputLength];
				for (int k = 0; k < outputLength; k++)
				{
					characters[k] = (char)output[k];
				}
				text = new string(characters);
			}
			else
			{
				text = Encoding.Unicode.GetString(output, 0, output.Length);
			}
			check += (-316262944 + baseValue ^ offset) + (check & 3) << 5;
			// When the derived check misses its expected value, the decoded text is replaced by a
			// number formatted with a one-character format string.
			if (check != 317874881 - baseValue + offset)
			{
				int fallback = header + id ^ (baseValue + -317195295 ^ offset) ^ check & 316264244 - baseValue + offset;
				StringBuilder format = new StringBuilder();
				int formatChar = (929450487 ^ baseValue) - offset;
				format.Append((char)(byte)formatChar);
				text = fallback.ToString(format.ToString());
			}
			// Entries flagged as not cacheable, and calls with cache false, return the text
			// without interning or storing it.
			if (!skipCache & cache)
			{
				text = string.Intern(text);
				s_cache.Set(id, text);
				// At this cache count the reader and key material are released, so the next cache
				// miss runs initialization again.
				if (s_cache.Count() == (-316261951 + baseValue ^ offset))
				{
					s_reader.Close();
					s_reader = null;
					s_sharedKey = null;
					s_publicKeyToken = null;
				}
			}
			return text;
		}
	}

	/// <summary>
	/// Falls back to parsing FullName when GetName throws.
	/// </summary>
	private static AssemblyName GetAssemblyName(Assembly assembly)
	{
		try
		{
			return assembly.GetName();
		}
		catch
		{
			return new AssemblyName(assembly.FullName);
		}
	}

	/// <summary>
	/// An empty token is turned into null, so callers have only one absent case to test.
	/// </summary>
	private static byte[] GetPublicKeyToken(AssemblyName assemblyName)
	{
		byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
		if (publicKeyToken != null)
		{
			if (publicKeyToken.Length == 0)
			{
				publicKeyToken = null;
			}
		}
		return publicKeyToken;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool IsCalledFromSignedAssembly(StackTrace stackTrace, int frameIndex)
	{
		// Inspects the frame one beyond frameIndex. It returns true only for an 8-byte token whose
		// first and last bytes equal the two constants.
		StackFrame frame = stackTrace.GetFrame(frameIndex + 1);
		Assembly assembly = frame?.GetMethod()?.DeclaringType?.Assembly;
		if (assembly != null)
		{
			AssemblyName name = GetAssemblyName(assembly);
			byte[] array = GetPublicKeyToken(name);
			if (array != null && array.Length == 8 && array[0] == 183 && array[7] == 137)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// LZ-style decoder. A flag byte comes before each group of eight items and is read from its
	/// lowest bit up, because flagBit starts at 128 and becomes 256 on the first pass. A clear bit
	/// copies one literal byte. A set bit reads a 2-byte back-reference: count is the top six bits
	/// of the first byte plus 3, and distance is the low ten bits of both bytes. For example, bytes
	/// 0x0D 0x05 copy 6 bytes from 261 bytes back. A distance reaching before the start of the
	/// output stops decoding and leaves the remaining output zero.
	/// </summary>
	private static void Decompress(byte[] source, int sourceIndex, byte[] destination)
	{
		int i = 0;
		int flagBit = 128;
		int flags = 0;
		int length = destination.Length;
		while (i < length)
		{
			if ((flagBit <<= 1) == 256)
			{
				flagBit = 1;
				flags = source[sourceIndex++];
			}
			if ((flags & flagBit) != 0)
			{
				int count = (source[sourceIndex] >> 2) + 3;
				int distance = ((source[sourceIndex] << 8) | source[sourceIndex + 1]) & 0x3FF;
				sourceIndex += 2;
				int copyIndex = i - distance;
				if (copyIndex < 0)
				{
					return;
				}
				// Copies one byte at a time, so a source range that overlaps the bytes being
				// written repeats them.
				while (--count >= 0 && i < length)
				{
					destination[i++] = destination[copyIndex++];
				}
			}
			else
			{
				destination[i++] = source[sourceIndex++];
			}
		}
	}

	/// <summary>
	/// Open-addressing hash table with linear probing. Its size is a power of two, and a key's home
	/// slot is key &amp; (length - 1).
	/// </summary>
	internal sealed class StringCache
	{
		private Entry[] entries;

		private int count;

		public StringCache()
		{
			entries = new Entry[16];
		}

		/// <summary>
		/// The capacity is doubled and then rounded up to a power of two of at least 16. For
		/// example, 20 becomes 40 and the table gets 64 slots. If the doubling overflows to a
		/// negative value, 16 is used.
		/// </summary>
		public StringCache(int capacity)
		{
			int num = 16;
			capacity <<= 1;
			while (num < capacity && num > 0)
			{
				num <<= 1;
			}
			if (num < 0)
			{
				num = 16;
			}
			entries = new Entry[num];
		}

		public int Count()
		{
			return count;
		}

		private void Grow()
		{
			Entry[] oldEntries = entries;
			int newCount = 0;
			int oldLength = oldEntries.Length;
			int newLength;
			// If doubling the size overflows, the table is left unchanged and keeps filling.
			if ((newLength = oldLength * 2) > 0)
			{
				Entry[] newEntries = new Entry[newLength];
				for (int i = 0; i < oldLength; i++)
				{
					string value = oldEntries[i].Value;
					if (value != null)
					{
						int key = oldEntries[i].Key;
						int slot = (int)((uint)key & (uint)(newLength - 1));
						while (true)
						{
							if (newEntries[slot].Value == null)
							{
								newEntries[slot].Value = value;
								newEntries[slot].Key = key;
								newCount++;
								break;
							}
							if (++slot >= newLength)
							{
								slot = 0;
							}
						}
					}
				}
				entries = newEntries;
				count = newCount;
			}
		}

		public string Get(int key)
		{
			Entry[] array = entries;
			int length = array.Length;
			int slot = (int)((uint)key & (uint)(length - 1));
			string result = null;
			while (true)
			{
				// A probe ends at a matching key or at an empty slot. An empty slot means the key
				// is absent and the result is null.
				if (array[slot].Key == key)
				{
					result = array[slot].Value;
					break;
				}
				if (array[slot].Value == null)
				{
					break;
				}
				if (++slot >= length)
				{
					slot = 0;
				}
			}
			return result;
		}

		public void Set(int key, string value)
		{
			Entry[] array = entries;
			int length = array.Length;
			int slot = (int)((uint)key & (uint)(length - 1));
			// Grows once more than half the slots are used, which keeps an empty slot available to
			// end every probe.
			int limit = length >> 1;
			while (true)
			{
				int existingKey = array[slot].Key;
				bool isEmpty = array[slot].Value == null;
				// An existing key keeps its slot and count, and only its value is replaced.
				if (existingKey == key | isEmpty)
				{
					array[slot].Value = value;
					if (isEmpty)
					{
						array[slot].Key = key;
						count++;
						if (count > limit)
						{
							Grow();
						}
					}
					return;
				}
				if (++slot >= length)
				{
					slot = 0;
				}
			}
		}

		internal struct Entry
		{
			public int Key;

			public string Value;
		}
	}

	private sealed class BinaryResourceReader
	{
		private Stream stream;

		private byte[] buffer;

		public BinaryResourceReader(Stream stream)
		{
			this.stream = stream;
			buffer = new byte[4];
		}

		public Stream GetStream()
		{
			return stream;
		}

		/// <summary>
		/// Values are read little-endian.
		/// </summary>
		public short ReadInt16()
		{
			FillBuffer(2);
			return (short)(buffer[0] | (buffer[1] << 8));
		}

		public int ReadInt32()
		{
			FillBuffer(4);
			return buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24);
		}

		private void ThrowEndOfStream()
		{
			throw new EndOfStreamException();
		}

		/// <summary>
		/// Keeps reading until count bytes have arrived, and throws EndOfStreamException if a read
		/// returns zero first.
		/// </summary>
		private void FillBuffer(int count)
		{
			int num = 0;
			if (count == 1)
			{
				int value = stream.ReadByte();
				if (value == -1)
				{
					ThrowEndOfStream();
				}
				buffer[0] = (byte)value;
				return;
			}
			do
			{
				int read = stream.Read(buffer, num, count - num);
				if (read == 0)
				{
					ThrowEndOfStream();
				}
				num += read;
			}
			while (num < count);
		}

		/// <summary>
		/// Nulls the fields before closing, so the reader cannot be used afterwards.
		/// </summary>
		public void Close()
		{
			Stream oldStream = stream;
			stream = null;
			oldStream?.Close();
			buffer = null;
		}

		/// <summary>
		/// A negative count throws. At the end of the stream the array is trimmed to the bytes
		/// actually read instead of throwing.
		/// </summary>
		public byte[] ReadBytes(int count)
		{
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			byte[] array = new byte[count];
			int num = 0;
			do
			{
				int read = stream.Read(array, num, count);
				if (read == 0)
				{
					break;
				}
				num += read;
				count -= read;
			}
			while (count > 0);
			if (num != array.Length)
			{
				byte[] trimmed = new byte[num];
				Buffer.BlockCopy(array, 0, trimmed, 0, num);
				array = trimmed;
			}
			return array;
		}
	}
}

namespace nCrunch.Common
{
	/// <summary>
	/// A 64-bit FNV-1a hash accumulator: each byte is XORed into the value, which is then multiplied
	/// by the 64-bit FNV prime. The seed is the starting value, so hashes can be chained by seeding
	/// one with another's Value. Multi-byte values are fed in little-endian byte order.
	/// </summary>
	public struct FNV64
	{
		private const ulong Prime = 1099511628211;

		public ulong Value;

		public FNV64(ulong seed)
		{
			Value = seed;
		}

		public static ulong CreateHash(params object[] values)
		{
			var hash = new FNV64(2166136261);

			foreach (var value in values)
				hash.AddObjectToHash(value);

			return hash.Value;
		}

		public void AddToHash(byte value)
		{
			Value = (Value ^ value) * Prime;
		}

		public void AddToHash(bool value)
		{
			AddToHash(value ? (byte)1 : (byte)0);
		}

		public void AddToHash(char value)
		{
			AddToHash((byte)value);
			AddToHash((byte)(value >> 8));
		}

		public void AddToHash(short value)
		{
			AddToHash((ushort)value);
		}

		public void AddToHash(ushort value)
		{
			AddToHash((byte)value);
			AddToHash((byte)(value >> 8));
		}

		public void AddToHash(int value)
		{
			AddToHash((uint)value);
		}

		public void AddToHash(uint value)
		{
			for (var shift = 0; shift < 32; shift += 8)
				AddToHash((byte)(value >> shift));
		}

		public void AddToHash(long value)
		{
			AddToHash((ulong)value);
		}

		public void AddToHash(ulong value)
		{
			for (var shift = 0; shift < 64; shift += 8)
				AddToHash((byte)(value >> shift));
		}

		/// <summary>
		/// Null hashes differently from an empty string.
		/// </summary>
		public void AddToHash(string value)
		{
			if (value == null)
			{
				AddToHash(-1);
				return;
			}

			for (var i = 0; i < value.Length; i++)
				AddToHash(value[i]);
		}

		public void AddToHash(byte[] bytes)
		{
			AddToHash(bytes, bytes.Length);
		}

		public void AddToHash(byte[] bytes, int length)
		{
			for (var i = 0; i < length; i++)
				AddToHash(bytes[i]);
		}

		public void AddToHash(Hash value)
		{
			value.AddToHash(ref this);
		}

		public void AddToHash(object value)
		{
			AddObjectToHash(value);
		}

		public unsafe void HashMemory(byte* memory, int size)
		{
			for (var i = 0; i < size; i++)
				AddToHash(memory[i]);
		}

		/// <summary>
		/// Primitives and strings are hashed by value; any other object by its text.
		/// </summary>
		public void AddObjectToHash(object value)
		{
			switch (value)
			{
				case null: AddToHash((string)null); break;
				case string s: AddToHash(s); break;
				case bool b: AddToHash(b); break;
				case byte b: AddToHash(b); break;
				case char c: AddToHash(c); break;
				case short s: AddToHash(s); break;
				case ushort u: AddToHash(u); break;
				case int i: AddToHash(i); break;
				case uint u: AddToHash(u); break;
				case long l: AddToHash(l); break;
				case ulong u: AddToHash(u); break;
				case System.Enum e: AddToHash(System.Convert.ToInt64(e)); break;
				default: AddToHash(value.ToString()); break;
			}
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}
}

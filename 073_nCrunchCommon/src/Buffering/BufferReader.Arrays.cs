namespace nCrunch.Common.Buffering
{
	public partial class BufferReader
	{
		// Counterparts of BufferWriter's raw array writes: the arrays carry no length prefix, so
		// the caller passes the element count it wrote separately.

		public unsafe char[] ReadCharArray(int count)
		{
			var result = new char[count];
			fixed (char* destination = result)
				ReadBytes((byte*)destination, count * 2);
			return result;
		}

		public unsafe int[] ReadIntArray(int count)
		{
			var result = new int[count];
			fixed (int* destination = result)
				ReadBytes((byte*)destination, count * 4);
			return result;
		}

		public unsafe uint[] ReadUIntArray(int count)
		{
			var result = new uint[count];
			fixed (uint* destination = result)
				ReadBytes((byte*)destination, count * 4);
			return result;
		}

		public unsafe long[] ReadLongArray(int count)
		{
			var result = new long[count];
			fixed (long* destination = result)
				ReadBytes((byte*)destination, count * 8);
			return result;
		}

		public unsafe ulong[] ReadULongArray(int count)
		{
			var result = new ulong[count];
			fixed (ulong* destination = result)
				ReadBytes((byte*)destination, count * 8);
			return result;
		}
	}
}

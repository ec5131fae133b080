using System.Text;
using nCrunch.Common.Buffering;

namespace nCrunch.Common
{
	public partial class Hash
	{
		/// <summary>
		/// Hashes the text as the bytes of the given encoding, without a preamble.
		/// </summary>
		public Hash(string content, Encoding encoding) : this(encoding.GetBytes(content))
		{
		}

		private Hash(BufferReader reader, short length)
		{
			_hash = reader.ReadBytes(length);
		}

		/// <summary>
		/// Writes the digest length as a short followed by the digest bytes, as Read expects.
		/// </summary>
		public void Write(BufferWriter writer)
		{
			writer.Write((short)_hash.Length);
			writer.Write(_hash);
		}

		internal void AddToHash(ref FNV64 hash)
		{
			hash.AddToHash(_hash);
		}

		public static Hash Read(BufferReader reader)
		{
			return new Hash(reader, reader.ReadInt16());
		}
	}
}

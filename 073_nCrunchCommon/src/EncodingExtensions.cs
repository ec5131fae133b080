/*
 * Converts between strings and byte arrays while handling the encoding's byte-order preamble.
 * Reading drops a leading preamble, and writing prepends one.
 */
using System;
using System.Text;

namespace nCrunch.Common
{
	public static class EncodingExtensions
	{
		public static string GetStringDiscardingPreamble(this Encoding encoding, byte[] data)
		{
			var preamble = encoding.GetPreamble() ?? new byte[0];
			// The first preamble-length bytes are dropped without being checked, so data must
			// begin with the preamble; data no longer than the preamble yields an empty string.
			return data.Length <= preamble.Length ? string.Empty : encoding.GetString(data, preamble.Length, data.Length - preamble.Length);
		}

		public static byte[] GetBytesWithPreamble(this Encoding encoding, string data)
		{
			// A null encoding falls back to UTF-8, whose preamble is three bytes.
			encoding = encoding ?? Encoding.UTF8;
			var preamble = encoding.GetPreamble();
			var content = encoding.GetBytes(data);
			var result = new byte[preamble.Length + content.Length];
			Array.Copy(preamble, result, preamble.Length);
			Array.Copy(content, 0, result, preamble.Length, content.Length);
			return result;
		}
	}
}

/*
 * Stream contract shared by BufferReader and BufferWriter: raw pointer reads and writes, UTF-16
 * strings by character count, seeking, bulk copying and hashing.
 */
using System;
using System.IO;

namespace nCrunch.Common.Buffering
{
	public interface IBufferStream : IDisposable
	{
		int Read(byte[] dest, int offset, int count);

		unsafe long Read(byte * dest, long count);

		void Write(byte[] source, int offset, int count);

		unsafe void Write(byte * source, long count);

		long Seek(long offset, SeekOrigin origin);

		byte[] ToArray();

		long Length { get; }

		long Position { get; set; }

		string ReadString(int stringLengthInChars);

		/// <summary>
		/// A bytesToWrite of -1 and a bytesToRead of 0 mean "all".
		/// </summary>
		void WriteTo(Stream targetStream, long bytesToWrite = -1);
		
		long ReadFrom(Stream sourceStream, long bytesToRead = 0);

		FNV64 Hash(long amountToHash);
	}
}

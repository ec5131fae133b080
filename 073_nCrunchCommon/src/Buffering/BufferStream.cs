/*
 * Keeps a growable, seekable byte stream in a list of equal-sized managed byte arrays ("chunks").
 * The absolute position is split into _currentChunk and _positionInChunk, and _dataLength marks
 * where the valid data ends. Reads and writes first try a single-chunk fast path, then fall back
 * to loops that cross chunk boundaries. Writes grow the chunk list through growBuffer or by adding
 * a chunk after crossing a boundary. The typed Read* helpers mirror BufferReader, so the same wire
 * format can be decoded straight from the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace nCrunch.Common.Buffering
{
	public class BufferStream : Stream, IBufferStream, IDisposable
	{
		/// <summary>
		/// The chunk size is clamped to between 1 and _maxChunkSize; for example, 0 becomes 1, and
		/// the default is 16384.
		/// </summary>
		public BufferStream(long chunkSize = 1024 * 16)
		{
			_chunks = new List<byte[]>();

			_chunkSize = chunkSize > _maxChunkSize ? _maxChunkSize : chunkSize;

			if (_chunkSize < 1)
				_chunkSize = 1;

			_chunks.Add(new byte[_chunkSize]);
		}

		/// <summary>
		/// The given array itself becomes the only chunk, so its length sets the chunk size. An
		/// empty array is replaced by a one-byte chunk so that the Position setter never divides by
		/// zero.
		/// </summary>
		public BufferStream(byte[] streamContents)
		{
			_chunks = new List<byte[]>();
			_chunks.Add(streamContents);
			_chunkSize = streamContents.Length;
			_dataLength = streamContents.Length;

			if (_chunkSize < 1)
			{
				_chunkSize = 1;
				_chunks[0] = new byte[_chunkSize];
			}
		}

		/// <summary>
		/// Makes sure the bytes from Position through Position + size exist. When expandData is
		/// true it also moves _dataLength out to cover them, then appends whole chunks while more
		/// room is still needed.
		/// </summary>
		private void growBuffer(long size, bool expandData)
		{
			var currentPosition = this.Position;

			if (currentPosition + size <= _dataLength)
				return;

			if (expandData)
			{
				// This adds only the part that lies past the current end. For example, with length
				// 100, Position 90 and size 20, it adds 10 for a new length of 110.
				_dataLength += size - (_dataLength - currentPosition);
			}

			// The result is how far the request reaches past the capacity of all the allocated
			// chunks; zero or less means no chunk is needed.
			var amountRemaining = (size - ((_chunks.Count * _chunkSize) - currentPosition));

			if (amountRemaining <= 0)
				return;

			var amountStillRequired = _positionInChunk + amountRemaining;

			while (amountStillRequired > 0)
			{
				_chunks.Add(new byte[_chunkSize]);
				amountStillRequired -= _chunkSize;
			}
		}

		/// <summary>
		/// This is true when size more bytes lie between Position and Length.
		/// </summary>
		public bool CanReadSize(int size)
		{
			return this.Length >= this.Position + size;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override long Length
		{
			get { return _dataLength; }
		}

		public override long Position
		{
			// Example with chunk size 16384: Position 20000 is chunk 1 at offset 3616, and the
			// getter rebuilds 3616 + 1 × 16384.
			get { return _positionInChunk + (_currentChunk * _chunkSize); }
			set
			{
				_currentChunk = (int)(value/_chunkSize);
				_positionInChunk = value%_chunkSize;
			}
		}

		/// <summary>
		/// All data lives in the managed chunks, so there is nothing to flush.
		/// </summary>
		public override void Flush()
		{
		}

	    public override int Read(byte[] dest, int offset, int count)
		{
			unsafe
			{
				fixed (byte *bDest = dest)
				{
				    return (int) Read(bDest + offset, count);
				}
			}
		}

		/// <summary>
		/// Builds a string from count × 2 bytes of UTF-16 data. It throws EndOfStreamException for
		/// a negative count or one that runs past Length.
		/// </summary>
		public unsafe string ReadString(int stringLengthInChars)
		{
			if (stringLengthInChars == 0)
				return string.Empty;

			var requiredRawBytes = (long)stringLengthInChars * 2;

			if (stringLengthInChars < 0 || requiredRawBytes > _dataLength - this.Position)
				throw new EndOfStreamException();

			// When the string fills or crosses the rest of this chunk, it is read through Read,
			// which steps across chunks and moves to the next chunk at an exact end. The direct
			// path below runs only when bytes are still left afterwards, so _positionInChunk never
			// reaches _chunkSize there.
			if (getBytesLeftInCurrentChunk() <= requiredRawBytes)
			{
				// The transfer buffer is reused across calls and only ever grows.
				if (_stringTransferBuffer == null || _stringTransferBuffer.Length < stringLengthInChars)
					_stringTransferBuffer = new char[stringLengthInChars];

				fixed (char* pBuffer = _stringTransferBuffer)
				{
					Read((byte*)pBuffer, requiredRawBytes);
					return new string(pBuffer, 0, stringLengthInChars);
				}
			}

			// The string is built straight from the chunk memory with no intermediate copy.
			fixed (byte* pByte = _chunks[_currentChunk])
			{
				char *dataPointerInChunk = (char*) (pByte + _positionInChunk);
				_positionInChunk += requiredRawBytes;
				return new string(dataPointerInChunk, 0, stringLengthInChars);
			}
		}

		public unsafe long Read(byte * dest, long count)
		{
			// Fast path: the read lies inside one chunk and stops strictly before its end, so no
			// move to the next chunk is needed.
			if (_positionInChunk + count < _chunkSize && Position + count <= _dataLength && _currentChunk < _chunks.Count)
			{
				this.readFromSingleChunk(dest, count);
				_positionInChunk += count;
				return count;
			}

			long totalBytesRead = 0;

			var position = this.Position;

			// Reads past the end are cut short, so the return value can be below count, or 0 at
			// the end of data.
			if (position + count > _dataLength)
				count = _dataLength - position;

			while (count > 0)
			{
				var amountLeftInCurrentChunk = getBytesLeftInCurrentChunk();
				var amountToRead = count > amountLeftInCurrentChunk ? amountLeftInCurrentChunk : count;
				this.readFromSingleChunk(dest, amountToRead);
				totalBytesRead += amountToRead;
				// This is the last piece. If it ends exactly at the chunk end, Position moves to
				// offset 0 of the next chunk so that later reads start there.
				if (count <= amountLeftInCurrentChunk)
				{
					_positionInChunk += amountToRead;
					if (_positionInChunk == _chunkSize)
					{
						_positionInChunk = 0;
						_currentChunk += 1;
					}
					return totalBytesRead;
				}
				count -= amountToRead;
				dest += amountToRead;
				_currentChunk += 1;
				_positionInChunk = 0;
			}

			return totalBytesRead;
		}

		/// <summary>
		/// On the last chunk the limit is the data length, elsewhere the full chunk. Example: chunk
		/// size 16, length 40, current chunk 2 at offset 3 gives 40 − 32 − 3 = 5.
		/// </summary>
		private long getBytesLeftInCurrentChunk()
		{
			return (_currentChunk == _chunks.Count - 1 ? _dataLength - (_currentChunk * _chunkSize) : _chunkSize) - _positionInChunk;
		}

		public unsafe void readFromSingleChunk(byte *dest, long count)
		{
			fixed (byte* pByte = _chunks[_currentChunk])
			{
				byte* buffer = pByte + _positionInChunk;

				// Sizes of 1, 2, 4 and 8 bytes, which the typed readers use, are done with one
				// typed move. Every other size goes to BufferHelper.CopyMemory.
				switch (count - 1)
				{
					case 0:
						*dest = buffer[0];
						break;
					case 1:
						*(short*)dest = *(short*)buffer;
						break;
					case 3:
						*(int*)dest = *(int*)buffer;
						break;
					case 7:
						*(long*)dest = *(long*)buffer;
						break;
					default:
						BufferHelper.CopyMemory(buffer, dest, (int)count);
						break;
				}
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
					this.Position = offset;
					break;
				case SeekOrigin.Current:
					this.Position = this.Position + offset;
					break;
				case SeekOrigin.End:
					// Offset is added to the end, as the Stream contract says, so a negative offset
					// moves backwards from the end.
					this.Position = _dataLength + offset;
					break;
			}
		
			return this.Position;
		}

		public override void SetLength(long value)
		{
			// Shrinking cuts _dataLength and pulls Position back so that it stays within the new
			// length.
			if (_dataLength > value)
				_dataLength = value;

			if (this.Position > value)
				this.Position = value;

			if (this.Length < value)
			{
				while (value > 0)
				{
					var amountToAdd = Math.Min(_maxChunkSize, value);
					this.growBuffer((int)amountToAdd, false);
					value -= amountToAdd;
				}
			}
		}

		public override void Write(byte[] source, int offset, int count)
		{
			unsafe
			{
				fixed (byte *pSource = source)
				{
				    Write(pSource + offset, count);
				}
			}
		}

		public unsafe void Write(byte* source, long count)
		{
			// Fast path for appending only: Position must be at the end of data, and the write
			// must stay strictly inside the current chunk.
			if (_positionInChunk + count < _chunkSize && this.Position == _dataLength && _currentChunk < _chunks.Count)
			{
				this.writeToSingleChunk(source, count);
				_positionInChunk += count;
				_dataLength += count;
				return;
			}

			while (count > 0)
			{
				var amountLeftInCurrentChunk = _chunkSize - _positionInChunk;
				var amountToWrite = count > amountLeftInCurrentChunk ? amountLeftInCurrentChunk : count;
				// Each piece is written only after growBuffer has made sure its bytes exist and
				// has extended the length when the piece passes the end.
				this.growBuffer(amountToWrite, true);
				this.writeToSingleChunk(source, amountToWrite);

				if (count <= amountLeftInCurrentChunk)
				{
					_positionInChunk += count;
					if (_positionInChunk == _chunkSize)
					{
						_positionInChunk = 0;
						_currentChunk += 1;
					}
					return;
				}
				count -= amountToWrite;
				source += amountToWrite;
				_currentChunk += 1;
				_positionInChunk = 0;

				// After crossing into a chunk that was never allocated, it is added so that
				// writeToSingleChunk has a target.
				if (_currentChunk >= _chunks.Count)
					_chunks.Add(new byte[_chunkSize]);
            }
		}

		public unsafe void writeToSingleChunk(byte* source, long count)
		{
			fixed (byte* pByte = _chunks[_currentChunk])
			{
				byte* buffer = pByte + _positionInChunk;

				switch (count - 1)
				{
					case 0:
						*buffer = *source;
						break;
					case 1:
						*(short*)buffer = *(short*)source;
						break;
					case 3:
						*(int*)buffer = *(int*)source;
						break;
					case 7:
						*(long*)buffer = *(long*)source;
						break;
					default:
						BufferHelper.CopyMemory(source, buffer, (int)count);
						break;
				}
			}
		}

		/// <summary>
		/// Moves the data after position down to offset 0, then truncates. Example: with length 100
		/// and position 30, the last 70 bytes move to the front and the length becomes 70.
		/// </summary>
		public void ClipDataUntil(long position)
		{
			var moveLength = this.Length - position;
			this.Position = 0;
			var moveDistance = position;

			while (moveLength > 0)
			{
				var chunkIndex = (int)(position/_chunkSize);
				var dataPositionInChunk = (int)position%_chunkSize;
				var amountLeftInSource = (chunkIndex == _chunks.Count - 1 ? _dataLength - (chunkIndex * _chunkSize) : _chunkSize) - dataPositionInChunk;
				var amountToMove = moveLength > amountLeftInSource ? amountLeftInSource : moveLength;
				// The source is a chunk array of this same stream. The write position always stays
				// at or behind the read position, so each piece moves data toward the front.
				this.Write(_chunks[chunkIndex], (int) dataPositionInChunk, (int) amountToMove);
				moveLength -= amountToMove;
				position += amountToMove;
			}

			this.Position = 0;
			// Position is reset to 0 first, so the later shrink in SetLength keeps it in range.
			this.SetLength(this.Length - moveDistance);
				
		}

		public byte[] ToArray()
		{
			// A single .NET array is indexed by int, so longer data cannot be returned in one
			// array.
			if (this.Length > Int32.MaxValue)
				throw new NotSupportedException("Cannot convert a long stream to a .NET array, which is limited to 2.1GB of memory");

			var arrayResult = new byte[this.Length];

			long destinationIndex = 0;
			var amountLeft = this.Length;

			// The chunks are copied from the start regardless of Position; chunks past Length copy
			// zero bytes.
			for (var chunk = 0; chunk < _chunks.Count; chunk++)
			{
				var amountToCopy = amountLeft > _chunkSize ? _chunkSize : amountLeft;
				System.Array.Copy(_chunks[chunk], 0, arrayResult, (int)destinationIndex, (int)amountToCopy);
                destinationIndex += amountToCopy;
				amountLeft -= amountToCopy;
			}

			return arrayResult;
		}

		public long ReadFrom(Stream sourceStream, long bytesToRead = 0)
		{
			// A bytesToRead of 0 means the source's whole Length.
			long amountToRead = bytesToRead == 0 ? sourceStream.Length : bytesToRead;
			if (sourceStream.CanSeek && amountToRead > (sourceStream.Length + sourceStream.Position))
				amountToRead = (sourceStream.Length - sourceStream.Position);

			long totalWritten = 0;

			while (amountToRead > 0)
			{
				if (_currentChunk >= _chunks.Count)
				{
					_chunks.Add(new byte[_chunkSize]);
					_positionInChunk = 0;
				}
				var amountRemaining = _chunkSize - _positionInChunk;
				var amountToReadNow = amountToRead > amountRemaining ? amountRemaining : amountToRead;
				// Bytes go straight from the source into the current chunk, with no intermediate
				// buffer.
				var numberRead = sourceStream.Read(_chunks[_currentChunk], (int)_positionInChunk, (int)amountToReadNow);
                totalWritten += numberRead;
				// Length grows by every byte read, whatever the current Position.
				_dataLength += numberRead;

				// Setting Position moves to the next chunk index when this chunk is full; if that
				// index is past the list, the next pass allocates the chunk.
				this.Position = Position + numberRead;

				// A short read is taken as the source being exhausted, and the loop ends.
				if (numberRead < amountToReadNow)
					break;

				amountToRead -= numberRead;
			}

			return totalWritten;
		}

		public void WriteTo(Stream targetStream, long bytesToWrite = -1)
		{
            // A bytesToWrite of -1 means the whole Length. Either way the amount is clamped to
            // what lies between Position and Length.
            long amountToWrite = bytesToWrite == -1 ? this.Length : bytesToWrite;
			if (amountToWrite > (this.Length - this.Position))
				amountToWrite = (this.Length - this.Position);
			
			while (amountToWrite > 0)
			{
				var amountRemaining = getBytesLeftInCurrentChunk();
				var amountToWriteNow = amountToWrite > amountRemaining ? amountRemaining : amountToWrite;
                targetStream.Write(_chunks[_currentChunk], (int)_positionInChunk, (int)amountToWriteNow);
                amountToWrite -= amountToWriteNow;
				this.Position += amountToWriteNow;
			}
		}

		/// <summary>
		/// Each typed reader below reads 1, 2, 4 or 8 bytes through Read, which hits the typed-move
		/// cases in readFromSingleChunk.
		/// </summary>
		public unsafe bool ReadBoolean()
		{
			bool result;
			this.Read((byte*)&result, 1);
			return result;
		}

		public override unsafe int ReadByte()
		{
            byte result;
            this.Read(&result, 1);
			return result;
		}

		public unsafe byte ReadInt8()
		{
        	byte result;
        	this.Read(&result, 1);
        	return result;
		}

		public unsafe sbyte ReadSByte()
		{
        	sbyte result;
        	this.Read((byte*)&result, 1);
        	return result;
		}

		public unsafe ushort ReadUInt16()
		{
			ushort result;
        	this.Read((byte*)&result, 2);
			return result;
		}

		public unsafe short ReadInt16()
		{
			short result;
        	this.Read((byte*)&result, 2);
			return result;
		}

		public unsafe uint ReadUInt32()
		{
			uint result;
        	this.Read((byte*)&result, 4);
			return result;
		}

		public unsafe int ReadInt32()
		{
			int result;
        	this.Read((byte*)&result, 4);
			return result;
		}

		public unsafe ulong ReadUInt64()
		{
			ulong result;
        	this.Read((byte*)&result, 8);
			return result;
		}

		public unsafe long ReadInt64()
		{
			long result;
        	this.Read((byte*)&result, 8);
			return result;
		}

		public unsafe float ReadSingle()
		{
			float result;
        	this.Read((byte*)&result, 4);
			return result;
		}

		public unsafe double ReadDouble()
		{
			double result;
        	this.Read((byte*)&result, 8);
			return result;
		}

		public unsafe char ReadChar()
		{
			char result;
        	this.Read((byte*)&result, 2);
			return result;
		}

		public unsafe string ReadString()
		{
			int length;
        	this.Read((byte*)&length, 4);

			return this.ReadString(length);
		}

		public byte[] ReadBytes(int count)
		{
			if (count == 0)
				return Empty<byte>.Array;

			var result = new byte[count];
			this.Read(result, 0, count);
			return result;
		}

		public string[] ReadStringArray()
		{
			var count = this.ReadInt32();
			if (count == 0)
				return Empty<string>.Array;

			var result = new string[count];
			for (var index = 0; index < result.Length; index++)
				result[index] = ReadString();

			return result;
		}

		public Dictionary<string, string> ReadStringDictionary()
		{
			var size = ReadInt32();
			var result = new Dictionary<string, string>(size);

			for (var index = 0; index < size; index++)
			{
				string key = ReadString();
				string value = ReadString();
				if (value == string.Empty)
					value = null;

				result[key] = value;
			}

			return result;
		}

		public TimeSpan? ReadNullableTimeSpan()
		{
			if (ReadBoolean())
				return new TimeSpan(ReadInt64());

			return null;
		}

		public DateTime? ReadNullableDateTime()
		{
			if (ReadBoolean())
				return new DateTime(ReadInt64());

			return null;
		}

		public string ReadNullableString()
		{
			if (ReadBoolean())
				return ReadString();

			return null;
		}

		public string TryReadString()
		{
			// The four bytes of the length prefix are needed before a string can be attempted.
			if (!CanReadSize(4))
				return null;

			return ReadString();
		}

		public bool? TryReadBoolean()
		{
			if (this.Position == this.Length)
				return null;

			return ReadBoolean();
		}

		/// <summary>
		/// Hashes the first amountToHash bytes, starting from the first chunk rather than from
		/// Position.
		/// </summary>
		public FNV64 Hash(long amountToHash)
		{
			long hashed = 0;
			var hashLeft = amountToHash;
			var hasher = new FNV64(2166136261);

			for (var chunk = 0; chunk < _chunks.Count; chunk++)
			{
				// Chunks past the amount are passed with a size of 0.
				var hashThisChunk = hashLeft > _chunkSize ? _chunkSize : hashLeft;

				hasher.AddToHash(_chunks[chunk], (int)hashThisChunk);

				hashed += hashThisChunk;
				hashLeft -= hashThisChunk;
			}

			return hasher;
		}

		private List<byte[]> _chunks;
		private char[] _stringTransferBuffer;
		/// <summary>
		/// _positionInChunk stays below _chunkSize except briefly during updates, and _currentChunk
		/// × _chunkSize + _positionInChunk is the absolute Position.
		/// </summary>
		private long _positionInChunk;
		private int _currentChunk;
		private long _chunkSize;
		private long _dataLength;

		private int _maxChunkSize = 134217727;
	}
}

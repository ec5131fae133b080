/*
 * Wraps an MD5 digest of a file's or byte array's contents as a value that can be compared,
 * ordered, hashed and stored in a binary stream. Serialize writes a 16-bit length and then the
 * bytes, and Deserialize reads them back in that order. Equals and == both go through CompareTo,
 * so equality and ordering always agree.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.Common
{
	[Serializable]
	public partial class Hash : IComparable<Hash>
	{
		private readonly byte[] _hash;

		private Hash(BinaryReader reader, short length) => _hash = reader.ReadBytes(length);

		public Hash(FilePath fileWithContentsToHash)
		{
			// FileShare.ReadWrite lets the file be hashed while other handles still have it open
			// for writing.
			using (var fileStream = fileWithContentsToHash.OpenWithLockWait(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var mD5CryptoServiceProvider = MD5.Create();
				_hash = mD5CryptoServiceProvider.ComputeHash(fileStream);
			}
		}

		public Hash(byte[] dataToHash)
		{
			var mD5CryptoServiceProvider = MD5.Create();
			_hash = mD5CryptoServiceProvider.ComputeHash(dataToHash);
		}

		public static Hash Deserialize(BinaryReader reader, BinarySerializer serializer)
		{
			var length = reader.ReadInt16();
			// A stored length of zero comes back as null, not as an empty Hash.
			return length == 0 ? null : new Hash(reader, length);
		}

		public void Serialize(BinaryWriter writer, BinarySerializer serializer)
		{
			writer.Write((short)_hash.Length);
			writer.Write(_hash);
		}


		/// <summary>
		/// Shorter digests sort first, then the first differing byte decides; for example {1,5}
		/// against {1,3} returns 2.
		/// </summary>
		public int CompareTo(Hash other)
		{
			if (ReferenceEquals(other, null))
				return -1;

			if (_hash.Length != other._hash.Length)
				return _hash.Length - other._hash.Length;

			for (var i = 0; i < _hash.Length; i++)
				if (_hash[i] != other._hash[i])
					return _hash[i] - other._hash[i];

			return 0;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, null) || !(obj is Hash))
				return false;

			return CompareTo((Hash)obj) == 0;
		}

		public override int GetHashCode()
		{
			// Each byte is folded in by xor and multiply, and the shift steps below then spread
			// the bits across the whole int.
			var hash = unchecked((int)2166136261);

			for (int i = 0; i < _hash.Length; i++)
				hash = unchecked((hash ^ _hash[i]) * 16777619);

			hash += (hash << 13);
			hash ^= (hash >> 7);
			hash += (hash << 3);
			hash ^= (hash >> 17);
			hash += (hash << 5);

			return hash;
		}

		public static bool operator ==(Hash objectA, Hash objectB)
		{
			if (!ReferenceEquals(objectA, null))
				return objectA.Equals(objectB);

			return ReferenceEquals(objectB, null);
		}

		public static bool operator !=(Hash objectA, Hash objectB) => !(objectA == objectB);

		/// <summary>
		/// Gives hyphen-separated hex pairs such as "0A-FF".
		/// </summary>
		public override string ToString() => BitConverter.ToString(_hash);
	}
}

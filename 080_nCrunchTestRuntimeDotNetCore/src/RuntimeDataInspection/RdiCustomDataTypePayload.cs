/*
 * Pairs a custom data blob with its handler id. Payloads are compared and hashed by a 64-bit
 * FNV-1a hash of the bytes, computed on first use and cached in the struct. Ordering is by handler
 * id, then by hash.
 */
using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[RuntimeSerializable]
	[DebuggerStepThrough]
	public struct RdiCustomDataTypePayload : IComparable, IComparable<RdiCustomDataTypePayload>
	{
		public readonly byte[] CustomData;
		public readonly ulong RdiDataTypeHandlerId;

		private ulong _comparisonHash;
		private bool _hashCalculated;

		public RdiCustomDataTypePayload(byte[] customData, ulong rdiDataTypeHandlerId)
		{
			CustomData = customData;
			RdiDataTypeHandlerId = rdiDataTypeHandlerId;
			_hashCalculated = false;
            // The hash seed, so an empty CustomData hashes to exactly this value.
            _comparisonHash = Fnv.FNV_64_OFFSET_BASIS;
		}

		private ulong ComparisonHash
		{
			get
			{
				if (_hashCalculated)
					return _comparisonHash;

				unsafe
				{
					fixed (byte* buffer = CustomData)
						hashMemoryWithFNV64(buffer, CustomData.Length);
                }

				_hashCalculated = true;
				return _comparisonHash;
			}
		}

		private unsafe void hashMemoryWithFNV64(byte* memory, int size)
		{
			while (size-- > 0)
			{
				// FNV-1a order: xor the byte in, then multiply by the prime, with the multiply
				// wrapping modulo 2^64.
				_comparisonHash = (_comparisonHash ^ *memory) * Fnv.FNV_64_PRIME;
				memory++;
			}
        }

		public override bool Equals(object obj)
		{
			var other = (RdiCustomDataTypePayload) obj;
			// Payloads with different bytes but the same hash and handler id compare equal.
			return ComparisonHash == other.ComparisonHash && RdiDataTypeHandlerId == other.RdiDataTypeHandlerId;
		}

		public bool Equals(RdiCustomDataTypePayload other)
		{
			return ComparisonHash == other.ComparisonHash && RdiDataTypeHandlerId == other.RdiDataTypeHandlerId;
		}

		public override int GetHashCode()
		{
			// The cast keeps only the low 32 bits of the handler id.
			return ComparisonHash.GetHashCode() ^ (int) RdiDataTypeHandlerId;
		}

		public int CompareTo(object obj)
		{
			if (!(obj is RdiCustomDataTypePayload))
				return -1;

			return CompareTo((RdiCustomDataTypePayload)obj);
		}

		public int CompareTo(RdiCustomDataTypePayload other)
		{
			var handlerCompare = RdiDataTypeHandlerId.CompareTo(other.RdiDataTypeHandlerId);
			if (handlerCompare != 0)
				return handlerCompare;

			return ComparisonHash.CompareTo(other.ComparisonHash);
		}
	}
}

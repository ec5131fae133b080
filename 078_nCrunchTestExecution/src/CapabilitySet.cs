/*
 * Holds a set of capability names, sorted on construction, with case-insensitive equality and a
 * subset test. A set converts to and from a semicolon-separated string and serializes as a string
 * array; Deserialize keeps the array as read and does not sort it again. IsCapableOf depends on
 * both sets being sorted to test containment in a single pass.
 */
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
	public class CapabilitySet : StringArraySettingType, ISelfSerializable
	{
		private CapabilitySet()
		{
		}

		public void Serialize(SerializationContext context)
		{
			context.Writer.WriteStringArray(_values);
		}

		public void Deserialize(DeserializationContext context)
		{
			_values = context.Reader.ReadStringArray();
		}
		private static object[] _nullObjectArray = new object[0];
		private static string[] _nullStringArray = new string[0];

		/// <summary>
		/// A null argument becomes an empty array, so _values is non-null before sorting.
		/// </summary>
		public CapabilitySet(params string[] capabilities)
			: base(capabilities ?? _nullStringArray)
		{
			System.Array.Sort(_values);
		}

		public CapabilitySet(object[] capabilities)
			: base(capabilities ?? _nullObjectArray)
		{
			System.Array.Sort(_values);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (ReferenceEquals(obj, null))
			{
				return false;
			}

			if (!(obj is CapabilitySet))
			{
				return false;
			}

			CapabilitySet capabilities = (CapabilitySet) obj;

			if (capabilities._values.Length != _values.Length)
			{
				return false;
			}

			for (int i = 0; i < capabilities._values.Length; i++)
			{
				if (string.Compare(_values[i], capabilities._values[i], true) != 0)
				{
					return false;
				}
			}

			return true;
		}

		public static bool operator ==(CapabilitySet objectA, CapabilitySet objectB)
		{
			if (ReferenceEquals(objectA, null) != ReferenceEquals(objectB, null))
			{
				return false;
			}

			if (ReferenceEquals(objectA, null))
			{
				return true;
			}

			return objectA.Equals(objectB);
		}

		public static bool operator !=(CapabilitySet objectA, CapabilitySet objectB)
		{
			return !(objectA == objectB);
		}

		public static CapabilitySet FromString(string value)
		{
			return new CapabilitySet(value.Split(';'));
		}

		public override string ToString()
		{
			return Values.JoinAsStrings<string>(";");
		}

		public override int GetHashCode()
		{
			int result = Values.Length.GetHashCode();

			for (int i = 0; i < _values.Length; i++)
			{
				result ^= _values[i].GetHashCode();
			}

			return result;
		}

		/// <summary>
		/// The hash depends on order, covering the count and then each value; the sort in the
		/// constructors makes sets built from the same strings in any order hash alike.
		/// </summary>
		public ulong GetFNVHashCode()
		{
			var fnv64 = new FNV64(2166136261);
			fnv64.AddToHash(_values.Length);

			for (int i = 0; i < _values.Length; i++)
			{
				fnv64.AddToHash(_values[i]);
			}

			return fnv64.Value;
		}

		/// <summary>
		/// A null requirement is always met. Otherwise both sorted arrays are walked together, and
		/// other's cursor moves on at each case-insensitive match; a value here greater than
		/// other's current one means that one is absent. Example: this {A,B,C}, other {B,D}: A is
		/// skipped, B matches, C is less than D, and the loop ends with one match, so false.
		/// </summary>
		public bool IsCapableOf(CapabilitySet other)
		{
			if (other == null)
			{
				return true;
			}

			if (_values.Length < other._values.Length)
			{
				return false;
			}

			int thisItor = 0;
			int otherItor = 0;

			for (; thisItor < _values.Length && otherItor < other._values.Length; thisItor++)
			{
				int comparison = string.Compare(_values[thisItor], other._values[otherItor], true);
				if (comparison > 0)
				{
					return false;
				}

				if (comparison == 0)
				{
					otherItor++;
				}
			}

			return otherItor >= other._values.Length;
		}
	}
}

/*
 * Represents a dotted numeric version as an integer array and gives it ordering, equality and
 * hashing. The string constructor splits on '.' and parses every part with int.Parse, so a
 * non-numeric part throws. Ordering compares part by part, while equality also needs the same
 * number of parts, so 1.2 and 1.2.0 order apart and are unequal.
 */
using System;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class AssemblyReferenceVersion : IComparable<AssemblyReferenceVersion>, IComparable
	{
		private AssemblyReferenceVersion()
		{
		}

		public AssemblyReferenceVersion(string version)
		{
			string[] components = version.Split('.');
			VersionNumbers = components.Select(int.Parse).ToArray();
		}

		public int[] VersionNumbers { get; private set; }

		/// <summary>
		/// Walks this version's parts, and the first differing part decides. If all shared parts
		/// match, the version with more parts is greater: 1.2.0 against 1.2 returns 1 at i = 2, and
		/// 1.2 against 1.2.0 falls through to the length check and returns -1.
		/// </summary>
		public int CompareTo(AssemblyReferenceVersion other)
		{
			for (int i = 0 ; i < VersionNumbers.Length  ; i++)
			{
				if (i >= other.VersionNumbers.Length)
				{
					return 1;
				}

				if (other.VersionNumbers[i] < VersionNumbers[i])
				{
					return 1;
				}

				if (other.VersionNumbers[i] > VersionNumbers[i])
				{
					return -1;
				}
			}

			if (other.VersionNumbers.Length > VersionNumbers.Length)
			{
				return -1;
			}

			return 0;
		}

		public int CompareTo(object obj)
		{
			return CompareTo((AssemblyReferenceVersion) obj);
		}

		/// <summary>
		/// The comparison operators call CompareTo on the left operand, so that operand must not be
		/// null.
		/// </summary>
		public static bool operator >=(AssemblyReferenceVersion objectA, AssemblyReferenceVersion objectB)
		{
			return objectA.CompareTo(objectB) >= 0;
		}

		public static bool operator <=(AssemblyReferenceVersion objectA, AssemblyReferenceVersion objectB)
		{
			return objectA.CompareTo(objectB) <= 0;
		}

		public static bool operator >(AssemblyReferenceVersion objectA, AssemblyReferenceVersion objectB)
		{
			return objectA.CompareTo(objectB) > 0;
		}

		public static bool operator <(AssemblyReferenceVersion objectA, AssemblyReferenceVersion objectB)
		{
			return objectA.CompareTo(objectB) < 0;
		}

		public static bool operator ==(AssemblyReferenceVersion objectA, AssemblyReferenceVersion objectB)
		{
			if ((object)objectA == null)
			{
				return (object)objectB == null;
			}

			if ((object)objectB == null)
			{
				return false;
			}

			return objectA.Equals(objectB);
		}

		public static bool operator !=(AssemblyReferenceVersion objectA, AssemblyReferenceVersion objectB)
		{
			return !(objectA == objectB);
		}

		public override bool Equals(object obj)
		{
			if (!(obj is AssemblyReferenceVersion))
			{
				return false;
			}

			return Equals((AssemblyReferenceVersion) obj);
		}

		public bool Equals(AssemblyReferenceVersion other)
		{
			if ((object) other == null)
			{
				return false;
			}

			// Casting to object makes this a reference comparison instead of a call to the
			// overloaded ==, which would come back into Equals.
			if (this == (object) other)
			{
				return true;
			}

			if (other.VersionNumbers.Length != VersionNumbers.Length)
			{
				return false;
			}

			for (int i = 0; i < VersionNumbers.Length; i++)
			{
				if (other.VersionNumbers[i] != VersionNumbers[i])
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			int result = 0;
			for (int i = 0; i < VersionNumbers.Length; i++)
			{
				// Shift-and-xor fold: for 1.2 the result is (0 << 4) ^ 1 = 1, then (1 << 4) ^ 2 =
				// 18. Equal versions hash alike because equality needs identical parts.
				result = (result << 4) ^ VersionNumbers[i];
			}

			return result;
		}

		public override string ToString()
		{
			return VersionNumbers.JoinAsStrings(".");
		}
	}
}

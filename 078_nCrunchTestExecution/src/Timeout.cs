/*
 * A timeout setting whose equality and hash both use IsSet and InMilliseconds, so two instances
 * with the same pair compare equal. Equals(object) also requires the exact same runtime type.
 */
using System;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class Timeout : IEquatable<Timeout>
	{
		public bool IsSet { get; set; }
		public int InMilliseconds { get; set; }

		public bool Equals(Timeout other)
		{
			if (other == null)
				return false;

			if (ReferenceEquals(this, other))
				return true;

			return IsSet == other.IsSet && InMilliseconds == other.InMilliseconds;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			if (ReferenceEquals(this, obj))
				return true;

			if (obj.GetType() != GetType())
				return false;

			return Equals((Timeout) obj);
		}

		public override int GetHashCode()
		{
			return (IsSet.GetHashCode()*397) ^ InMilliseconds;
		}
	}
}

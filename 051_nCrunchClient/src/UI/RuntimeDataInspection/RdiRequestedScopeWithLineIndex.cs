/*
 * Pairs a requested scope with a line index as a value key: the hash XORs both parts' hashes, and
 * two instances are equal when their indexes match and their scopes compare equal with ==.
 */
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiRequestedScopeWithLineIndex
	{
		public RdiRequestedScopeWithLineIndex(RdiRequestedScope scope, int lineIndex)
		{
			Scope = scope;
			LineIndex = lineIndex;
		}

		public RdiRequestedScope Scope { get; }

		public int LineIndex { get; }

		public override int GetHashCode()
		{
			return LineIndex.GetHashCode() ^ Scope.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			RdiRequestedScopeWithLineIndex typedObj = obj as RdiRequestedScopeWithLineIndex;

			// Null or an object of another type never equals this one.
			if (typedObj == null)
				return false;

			return typedObj.LineIndex == LineIndex && typedObj.Scope == Scope;
		}
	}
}

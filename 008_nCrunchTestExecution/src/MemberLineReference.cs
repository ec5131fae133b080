/*
 * Serializable, mutable pair of a member identifier and a line number, both settable after
 * construction.
 */
using System;
using nCrunch.Common;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class MemberLineReference
	{
		public MemberLineReference()
		{
		}

		public MemberId SnapshotComponentMemberId { get; set; }
		public int LineNumber { get; set; }
	}
}

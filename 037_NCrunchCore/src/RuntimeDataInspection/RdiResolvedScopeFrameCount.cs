/*
 * Serializable outcome of resolving a scope's frame count: either the filtered and unfiltered
 * counts with an optional warning, or only a failure message with both counts left at zero.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
	[Serializable]
	public class RdiResolvedScopeFrameCount
	{
		public readonly string Warning;
		public readonly string FailureMessage;
		public readonly uint ScopeFrameCount;
		public readonly uint UnfilteredFrameCount;

		public RdiResolvedScopeFrameCount(uint scopeFrameCount, uint unfilteredFrameCount, string warning = null)
		{
			ScopeFrameCount = scopeFrameCount;
			UnfilteredFrameCount = unfilteredFrameCount;
			Warning = warning;
		}

		/// <summary>
		/// Failure form: FailureMessage is the only field set here.
		/// </summary>
		public RdiResolvedScopeFrameCount(string failureMessage)
		{
			FailureMessage = failureMessage;
		}
	}
}

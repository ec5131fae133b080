namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	public partial struct RdiScopeCallerIdRecord
	{
		/// <summary>
		/// No call was pending when the scope was entered (data point transient ids start at 1).
		/// </summary>
		public bool IsEmpty => DataPointTransientId == 0;
	}

	public partial struct RdiExitedScopeFrameIndexRecord
	{
		/// <summary>
		/// The frame this one is nested in. Only outer scope frames are indexed, each with its own
		/// end in the log, so an indexed frame has none.
		/// </summary>
		public uint? ParentScopeFrameIndex => null;
	}
}

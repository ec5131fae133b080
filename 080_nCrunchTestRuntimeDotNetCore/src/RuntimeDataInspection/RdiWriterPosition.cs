using System;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	/// <summary>
	/// Where the data log and the index chain of a session write next, kept between runs of a test
	/// so a later run appends to the same storage. Default (null pointers) starts a new log.
	/// </summary>
	[Serializable]
	public struct RdiWriterPosition
	{
		public static readonly RdiWriterPosition Default = default(RdiWriterPosition);

		public RdiFilePointer DataLogPosition;
		public RdiFilePointer IndexChainPosition;

		public RdiWriterPosition(RdiFilePointer dataLogPosition, RdiFilePointer indexChainPosition)
		{
			DataLogPosition = dataLogPosition;
			IndexChainPosition = indexChainPosition;
		}
	}
}

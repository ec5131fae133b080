/*
 * A byte enum; zero means no limit was exceeded, otherwise it names the limit.
 */
namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	public enum RdiDataLimitExceededType : byte
	{
		NotExceeded,
		UserDefinedLimit,
		SnapshotStorageLimit,
		ReservedDiskSpaceLimit
	}
}

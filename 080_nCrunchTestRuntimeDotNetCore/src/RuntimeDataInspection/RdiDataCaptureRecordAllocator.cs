/*
 * A delegate that allocates a record of a given data size within a capture context.
 */
namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public delegate RdiDataCaptureAllocationRecord RdiDataCaptureRecordAllocator(uint dataSize, RdiDataCaptureContext captureContext);
}

/*
 * Writes an object into the RDI log through a supplied record allocator, returning the allocated
 * record.
 */
namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public interface IRdiDataCapturer
	{
		AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext);
	}
}

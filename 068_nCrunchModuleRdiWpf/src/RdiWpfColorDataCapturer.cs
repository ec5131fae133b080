/*
 * Writes a WPF Color into a four-byte record in A, R, G, B order, the order
 * RdiWpfCapturedColorViewer reads back. When the allocator reports failure, its record is returned
 * with nothing written.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System.Diagnostics;
	using System.Windows.Media;

	using nCrunch.TestRuntime.RuntimeDataInspection;

	[DebuggerStepThrough]
	public class RdiWpfColorDataCapturer : IRdiDataCapturer
	{
		public unsafe AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
		{
			// This is an unboxing cast, so the object must be a boxed Color.
			Color color = (Color)objectToCapture;

			var allocation = recordAllocator(4, captureContext);
			if (allocation.AllocationFailed)
				return allocation.Record;

			byte* writePosition = (byte*)allocation.DataWritePosition;

			*writePosition = color.A;
			*(writePosition + 1) = color.R;
			*(writePosition + 2) = color.G;
			*(writePosition + 3) = color.B;

			return allocation.Record;
		}
	}
}

/*
 * Writes a WPF color into the log as four bytes in alpha, red, green, blue order, the layout the
 * color viewer reads back.
 */
using System.Diagnostics;
using System.Windows.Media;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Module.Rdi.Wpf
{
    [DebuggerStepThrough]
    public class RdiWpfColorDataCapturer : IRdiDataCapturer
    {
        public unsafe AllocatedRecord WriteRecordToRdiLog(object objectToCapture, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext)
        {
            Color color = (Color)objectToCapture;

            var allocation = recordAllocator(4, captureContext);

            // When allocation fails, the record is returned as it is and nothing is written
            // through the pointer.
            if (allocation.AllocationFailed)
                return allocation.Record;

            var data = allocation.DataWritePosition;

            *data++ = color.A;
            *data++ = color.R;
            *data++ = color.G;
            *data++ = color.B;

            return allocation.Record;
        }
    }
}

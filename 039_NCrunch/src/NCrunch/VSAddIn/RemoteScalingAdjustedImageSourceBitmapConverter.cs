/*
 * Feeds the base converter its scale and DPI from an injected IUIScaling, asked on every property
 * read, so bitmaps follow that scaling instead of 96 DPI.
 */
using System.Windows;

namespace nCrunch.VSAddIn
{
    public class RemoteScalingAdjustedImageSourceBitmapConverter : NonScalingImageSourceBitmapConverter
    {
        private readonly IUIScaling _scaling;

        public RemoteScalingAdjustedImageSourceBitmapConverter(IUIScaling remoteScaling)
        {
            _scaling = remoteScaling;
        }

        public override double SystemScale => _scaling.GetSystemScale();

        public override double SystemDpi => _scaling.GetSystemDPI();
    }
}

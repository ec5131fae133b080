/*
 * Converter variant whose DPI and scale come from the supplied IUIScaling instead of the fixed 96
 * DPI defaults.
 */
namespace nCrunch.VSAddIn;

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

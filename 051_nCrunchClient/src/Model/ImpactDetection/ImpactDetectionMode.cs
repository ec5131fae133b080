/*
 * How impact is detected: by comparing IL or by watching text.
 */
namespace nCrunch.Client.Model.ImpactDetection
{
    public enum ImpactDetectionMode
    {
        CompareIL,
        WatchText
    }
}

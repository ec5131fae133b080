/*
 * How task progress is shown: static, as a percentage, or as a fraction.
 */
namespace nCrunch.Client.ProgressReporting
{
    public enum ProgressTaskReportingStyle
    {
        Static,
        Percentage,
        Fraction
    }
}

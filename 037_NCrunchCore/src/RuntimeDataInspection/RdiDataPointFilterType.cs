/*
 * Filter kinds. Include is an alias sharing Contains' value, 1.
 */
namespace nCrunch.Core.RuntimeDataInspection
{
    public enum RdiDataPointFilterType
    {
        ExactMatch,
        Contains,

        Include = Contains
    }
}

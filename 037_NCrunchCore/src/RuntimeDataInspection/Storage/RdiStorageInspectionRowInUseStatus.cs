/*
 * In-use states. UnusedAndEligibleForDelete aliases No, value 2, so both names compare equal.
 */
namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public enum RdiStorageInspectionRowInUseStatus
    {
        Unknown,
        Yes,
        No,

        UnusedAndEligibleForDelete = No
    }
}

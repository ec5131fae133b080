/*
 * Extension that turns the cause of a scope table entry's exceeded data limit into readable text,
 * used in warnings such as ReadScopeFrame's placeholder frame.
 */
using nCrunch.Common;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public static class RdiMessageHelper
    {
        public static string GetDataLimitRestrictionMessage(this RdiScopeTableEntry outerScopeTableEntry)
        {
            if (outerScopeTableEntry.DataLimitExceededType == RdiDataLimitExceededType.SnapshotStorageLimit)
                return "the data storage limit on the executing grid node";
            if (outerScopeTableEntry.DataLimitExceededType == RdiDataLimitExceededType.ReservedDiskSpaceLimit)
                return "the reserved disk space on the executing grid node";

            // Any other limit type falls through to the method data limit in bytes. The name of
            // DataLimitSpecifiedBy is passed through ExtendCamelCase and lowered.
            return $"the method data limit of {outerScopeTableEntry.DataLimit} bytes specified by {outerScopeTableEntry.DataLimitSpecifiedBy.ToString().ExtendCamelCase().ToLower()}";
        }
    }
}

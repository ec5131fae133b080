/*
 * Extension method that produces the phrase completing the "exceeding ..." warning for a scope
 * table entry. Buffer and Disk limits get fixed phrases; any other type names the byte limit and
 * the source that set it, with that source's enum name expanded from camel case and lowercased.
 */
using System;
using nCrunch.Common;
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
  public static class RdiMessageHelper
  {
    public static string GetDataLimitRestrictionMessage(this RdiScopeTableEntry outerScopeTableEntry)
    {
      if (outerScopeTableEntry.DataLimitExceededType == RdiDataLimitExceededType.Buffer)
        return "the data storage limit on the executing grid node";

      if (outerScopeTableEntry.DataLimitExceededType == RdiDataLimitExceededType.Disk)
        return "the reserved disk space on the executing grid node";

      return "the method data limit of " + outerScopeTableEntry.DataLimit + " bytes specified by " + outerScopeTableEntry.DataLimitSpecifiedBy.ToString().ExtendCamelCase().ToLower();
    }
  }
}

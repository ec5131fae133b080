/*
 * Lists the build and test states of a UI component: the first six count up from 0 to 5, and the
 * last four are fixed at 11, 7, 8 and 6.
 */
using nCrunch.Common.IO;

namespace nCrunch.Client.Model
{
    public enum UIComponentStatus
    {
        NotBuilt = 0,
        Ignored,
        BuildingForFirstTime,
        BuildSuccessful,
        LastBuildSuccessfulAndOutOfDate,
        LastBuildSuccessfulAndRebuilding,
        BuildFailed = 11,
        LastBuildFailedAndOutOfDate = 7,
        LastBuildFailedAndRebuilding = 8,
        UnderlyingTestFailure = 6
    }
}

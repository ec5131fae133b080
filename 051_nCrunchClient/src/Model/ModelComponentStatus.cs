/*
 * Build state of a component, from not built or ignored through first build, success, failure and
 * their out-of-date and rebuilding forms, plus underlying test failure; numbers are explicit and
 * not in declaration order.
 */
namespace nCrunch.Client.Model
{
    public enum ModelComponentStatus
    {
        NotBuilt = 0,
        Ignored = 1,

        BuildingForFirstTime = 2,
        BuildSuccessful = 3,
        LastBuildSuccessfulAndOutOfDate = 4,
        LastBuildSuccessfulAndRebuilding = 5,

        BuildFailed = 11,
        LastBuildFailedAndOutOfDate = 7,
        LastBuildFailedAndRebuilding = 8,
        
        UnderlyingTestFailure = 6
    }
}

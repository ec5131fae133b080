/*
 * Takes a test environment config on construction; its check method accepts a task output and
 * returns without changes.
 */
namespace nCrunch.TestExecution
{
    public class ReferenceResolutionVerifier
    {
        public ReferenceResolutionVerifier(TestEnvironmentConfig environmentConfig)
        {
        }

        public void CheckForAbnormalReferenceResolution(TestTaskOutput output)
        {
        }
    }
}

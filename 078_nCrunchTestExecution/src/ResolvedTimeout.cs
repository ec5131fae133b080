/*
 * Holds a timeout value and whether the test framework enforces it.
 */
namespace nCrunch.TestExecution
{
    public class ResolvedTimeout
    {
        public int Value;
        public bool IsEnforcedByFramework;
    }
}

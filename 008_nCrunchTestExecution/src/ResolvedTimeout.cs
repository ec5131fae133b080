namespace nCrunch.TestExecution
{
    /// <summary>
    /// A timeout value that has been resolved to account for sources such as maximum test duration ratios etc.
    /// </summary>
    public class ResolvedTimeout
    {
        /// <summary>
        /// The calculated timeout value, in milliseconds
        /// </summary>
        public int Value;

        /// <summary>
        /// Whether or not the timeout has been enforced by the unit test framework
        /// </summary>
        public bool IsEnforcedByFramework;
    }
}

/*
 * Declares an internal class with no members, state or behavior.
 */
using nCrunch.Common;

namespace nCrunch.TestExecution
{
    internal class ProcessTerminatingTestTimeoutEnforcer
    {
    }
}

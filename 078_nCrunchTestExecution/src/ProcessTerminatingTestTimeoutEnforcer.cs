/*
 * Declares an empty internal class with no members.
 */
using nCrunch.Common.Logging;

namespace nCrunch.TestExecution
{
    class ProcessTerminatingTestTimeoutEnforcer
    {
    }
}

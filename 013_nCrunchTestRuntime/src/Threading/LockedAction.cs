/*
 * Declares a delegate type for a parameterless action that returns nothing.
 */
namespace nCrunch.TestRuntime.Threading
{
    public delegate void LockedAction();
}

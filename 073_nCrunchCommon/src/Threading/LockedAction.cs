/*
 * Parameterless, void-returning delegate type for actions passed around as callbacks.
 */
namespace nCrunch.Common.Threading
{
    public delegate void LockedAction();
}

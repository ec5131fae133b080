/*
 * Declares a parameterless delegate that returns nothing.
 */
namespace nCrunch.TestRuntime.DotNetCore.Threading
{
	public delegate void LockedAction();
}

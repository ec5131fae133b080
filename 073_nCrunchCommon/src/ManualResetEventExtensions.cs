/*
 * Extends ManualResetEvent with a WaitOne overload that accepts exitContext but ignores it.
 */
using System.Threading;

namespace nCrunch.Common
{
	public static class ManualResetEventExtensions
	{
		public static bool WaitOne(this ManualResetEvent e, int millisecondsTimeout, bool exitContext)
		{
			return e.WaitOne(millisecondsTimeout);
		}
	}
}

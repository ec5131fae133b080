using System;
using System.Globalization;
using System.Threading;

namespace nCrunch.Common
{
	public static class CultureUtils
	{
		/// <summary>
		/// Runs the action with the thread's culture set to en-US, so numbers and dates are written
		/// and read the same way on every machine; the thread's cultures are restored afterwards.
		/// </summary>
		public static void ExecuteWithUSCulture(Action action)
		{
			var thread = Thread.CurrentThread;
			var originalCulture = thread.CurrentCulture;
			var originalUICulture = thread.CurrentUICulture;
			var usCulture = CultureInfo.GetCultureInfo("en-US");

			try
			{
				thread.CurrentCulture = usCulture;
				thread.CurrentUICulture = usCulture;
				action();
			}
			finally
			{
				thread.CurrentCulture = originalCulture;
				thread.CurrentUICulture = originalUICulture;
			}
		}
	}
}

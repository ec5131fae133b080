/*
 * Test mode is on when NCrunchTestMode is set to any value. The grid address is read once, when
 * the class is first used.
 */
using System;

namespace nCrunch.Client.TestHarness
{
	public static class TestModeDetector
	{
		public static bool IsInTestMode => Environment.GetEnvironmentVariable("NCrunchTestMode") != null;

		public static string TestModeGridAddress = Environment.GetEnvironmentVariable("NCrunchUseGridNode");
	}
}

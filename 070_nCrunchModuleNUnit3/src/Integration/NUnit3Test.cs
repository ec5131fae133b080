/*
 * Pairs a framework test with a method name; both are fixed by the constructor and read-only from
 * outside.
 */
using nCrunch.TestExecution;

namespace nCrunch.Module.NUnit3.Integration
{
	public class NUnit3Test
	{
		public NUnit3Test(FrameworkTest frameworkTest, string methodName)
		{
			FrameworkTest = frameworkTest;
			MethodName = methodName;
		}

		public FrameworkTest FrameworkTest { get; private set; }
		public string MethodName { get; private set; }
	}
}

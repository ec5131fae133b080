/*
 * Pairs an nCrunch FrameworkTest with the NUnit Test it was found from. Both are set once in the
 * constructor and cannot be changed from outside the class.
 */
using nCrunch.TestExecution;
using NUnit.Core;

namespace nCrunch.Module.NUnit.Integration
{
    public class NUnit2Test
    {
        public NUnit2Test(FrameworkTest frameworkTest, Test nunitTest)
        {
            FrameworkTest = frameworkTest;
            NUnitTest = nunitTest;
        }

        public FrameworkTest FrameworkTest { get; private set; }

        public Test NUnitTest { get; private set; }
    }
}

/*
 * Mutable description of one test as a framework reports it: names, method, discovery member,
 * flags, categories, metadata and timeout. Identity rests on the framework name together with the
 * test name. Equals and GetHashCode compare only these two, so the object can serve in sets or as
 * a dictionary key whatever its other fields hold.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public class FrameworkTest
    {
        private Dictionary<string, string> _frameworkMetadata = new Dictionary<string, string>();

        public string TestFrameworkName { get; set; }
        public TestName TestName { get; set; }

        private string _shortDisplayName;
        public string ShortDisplayName
        {
            // Falls back to the test name with parameters when no short name has been set.
            get { return _shortDisplayName ?? TestName.TestNameWithParameters; }
            set { _shortDisplayName = value; }
        }
        
        public ClassMethodSignature ClassMethod { get; set; }
        public IDiscoveredTestMember ApplicableMember { get; set; }

        public string MethodName
        {
            get { return ClassMethod.MethodName; }
        }

        public bool FixtureIsAtomic { get; set; }

        public bool IsExplicit { get; set; }

        public Dictionary<string, string> FrameworkMetadata
        {
            get { return _frameworkMetadata; }
        }

        /// <summary>
        /// Defaults to an empty array, so reading it without a prior set gives no categories rather
        /// than null.
        /// </summary>
        private string[] _categories = new string[0];         
        public string[] Categories 
        { 
            get { return _categories; }
            set { _categories = value; }
        }

        public Timeout FrameworkTimeout { get; set; }
        
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            return obj is FrameworkTest && ((FrameworkTest) obj).TestName == TestName && ((FrameworkTest) obj).TestFrameworkName == TestFrameworkName;
        }

        /// <summary>
        /// XOR of the two identity members, with null members contributing 0; equal tests therefore
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var result = 0;

            if (TestFrameworkName != null)
                result ^= TestFrameworkName.GetHashCode();
            if (TestName != null)
                result ^= TestName.GetHashCode();

            return result;
        }

        public override string ToString()
        {
            return TestFrameworkName + ":" + TestName;
        }
    }
}

/*
 * Names a test framework assembly with an optional version range whose start is inclusive and
 * whose end is exclusive. For example, start 2.0 and end 3.0 covers 2.x but not 3.0.
 */
using System;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class TestFrameworkAssemblyName
    {
        private TestFrameworkAssemblyName()
        {
        }

        public TestFrameworkAssemblyName(string name, Version startVersionInclusive = null, Version endVersionExclusive = null)
        {
            Name = name;
            StartVersionInclusive = startVersionInclusive;
            EndVersionExclusive = endVersionExclusive;
        }

        public string Name { get; private set; }

        public Version StartVersionInclusive { get; private set; }

        public Version EndVersionExclusive { get; private set; }

        public bool IsVersioned
        {
            // Either bound alone is enough to count as versioned, so a range can be open at one
            // end.
            get { return StartVersionInclusive != null || EndVersionExclusive != null; }
        }
    }
}

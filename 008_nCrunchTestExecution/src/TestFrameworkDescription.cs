/*
 * Describes one test framework: the types used to find and run its tests, its assembly names, its
 * file exclusions and its custom configuration. Equality and hashing use FrameworkName alone, so
 * two descriptions with the same name are equal even when every other property differs.
 */
#region Using Directives

using System;
using nCrunch.Common.Logging;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;

#endregion

namespace nCrunch.TestExecution
{
    [Serializable]
	public class TestFrameworkDescription
	{
		public TestFrameworkDescription ()
		{
		}
		public ModuleTypeReference FrameworkType { get; set; }
		public UInt64[] AttributeTypeIdsAffectingAllTestsInFixture { get; set; }
        public ModuleTypeReference InstrumentationFilter { get; set; }
        public ModuleTypeReference ClassMethodFinder { get; set; }
        public bool AlignTestFrameworkMetadataWithLocalEnvironment { get; set; }
		public TestFrameworkRuntimeEnvironmentReference[] RuntimeEnvironments { get; set; }
		public TestFrameworkDiscovererReference[] Discoverers { get; set; }
        public string FrameworkName { get; set; }
        public CustomTestConfig CustomConfig { get; set; }
        public TestFrameworkFileReference[] PriorityFrameworkAssemblyFilePaths { get; set; }
        public TestFrameworkAssemblyName[] FrameworkAssemblyNames { get; set; }
        public FileSpec[] AssembliesExcludedFromAbnormalReferenceResolutionChecking { get; set; }
        public FileSpec[] AssembliesExcludedFromPreloading { get; set; }

        /// <summary>
        /// Returns the framework type's text, not the name used for equality; FrameworkType must be
        /// set or this throws.
        /// </summary>
        public override string ToString()
        {
            return FrameworkType.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            
            if (!(obj is TestFrameworkDescription))
                return false;

            // String == compares ordinally, so names that differ only in case are unequal, and two
            // null names count as equal.
            return ((TestFrameworkDescription)obj).FrameworkName == FrameworkName;
        }

        public bool Equals(TestFrameworkDescription other)
        {
            if (other == null)
                return false;
            
            if (ReferenceEquals(this, other))
                return true;
            
            // Static object.Equals also treats two null names as equal and otherwise uses string
            // equality, so it matches the object overload.
            return Equals(other.FrameworkName, FrameworkName);
        }

        public override int GetHashCode()
        {
	        // Unlike Equals, this needs a non-null FrameworkName, or a NullReferenceException is
	        // thrown.
	        return FrameworkName.GetHashCode ();
        }

        public void WriteToLogger()
        {
            // Writes a header, one line for each framework assembly name, and then a separator;
            // FrameworkAssemblyNames must be non-null.
            Logger.LogLine("[Test Framework: " + FrameworkName + "]");
            Logger.LogLine("Framework Assemblies: ");
            foreach (var frameworkAssembly in FrameworkAssemblyNames)
                Logger.LogLine(frameworkAssembly.Name);
            Logger.LogLine("-------------");
        }
    }
}

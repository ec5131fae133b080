/*
 * Describes one test framework as a set of settable properties: the modules holding its types, its
 * discoverers and runtime environments, its assembly names and file references, and file specs
 * that exclude assemblies from checks and preloading. Identity rests only on FrameworkName. Two
 * descriptions with the same name are equal and hash alike whatever their other properties hold,
 * so they collapse together in hashed collections.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class TestFrameworkDescription
    {
        public TestFrameworkDescription()
        {
        }

        public ModuleTypeReference FrameworkType { get; set; }

        public ulong[] AttributeTypeIdsAffectingAllTestsInFixture { get; set; }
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

        public override String ToString()
        {
            // FrameworkType is dereferenced without a check, so it must be set before an instance
            // is printed.
            return FrameworkType.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // The is test also accepts subclasses, which are then compared by name alone.
            if (!(obj is TestFrameworkDescription))
            {
                return false;
            }

            return ((TestFrameworkDescription)obj).FrameworkName == FrameworkName;
        }

        public bool Equals(TestFrameworkDescription other)
        {
            if (other == null)
            {
                return false;
            }

            // The class defines no == operator, so this is a reference check that returns early
            // for the same instance.
            if (this == other)
            {
                return true;
            }

            // Static object.Equals compares the strings by value and treats two null names as
            // equal.
            return Equals(other.FrameworkName, FrameworkName);
        }

        public override int GetHashCode()
        {
            // Hashing only the name keeps the hash consistent with name-based equality; the name
            // must be non-null here.
            return FrameworkName.GetHashCode();
        }

        public void WriteToLogger()
        {
            Logger.LogLine("[Test Framework: " + FrameworkName + "]");
            Logger.LogLine("Framework Assemblies: ");
            // FrameworkAssemblyNames must be set; each assembly's name goes on its own line,
            // between the header and the dashed footer.
            foreach (var assemblyName in FrameworkAssemblyNames)
            {
                Logger.LogLine(assemblyName.Name);
            }

            Logger.LogLine("-------------");
        }
    }
}

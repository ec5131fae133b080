/*
 * Holds the scheduling facts found for one test: the resources it uses, required capabilities,
 * categories, isolation tag, thread count, timeout, explicit and atomic flags, and framework
 * metadata and setting overrides. Instances come only from the two static factories. One factory
 * merges a framework test with extra attribute values. The other derives a class-level fixture
 * record from one of its child tests. CompareTo checks two records field by field and stops at the
 * first difference. It keeps a changed framework metadata value apart from every other kind of
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Common.Containers;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class TestDiscoveryData
    {
        #region Public Static Methods

        /// <summary>
        /// A null array for the resources or capabilities becomes empty, and a null isolation tag
        /// becomes string.Empty. The record is atomic if either the source fixture or isAtomic says
        /// so. categories goes straight into Concat, so it must not be null. Categories are merged
        /// case-insensitively, keeping the first spelling, then sorted. For example, source
        /// ["Slow","fast"] plus ["FAST","db"] becomes ["Slow","fast","db"] after Distinct, then
        /// ["db","fast","Slow"] after the default culture sort.
        /// </summary>
        public static TestDiscoveryData CreateForChildTest(FrameworkTest sourceTest, string[] exclusivelyUsesResources, string[] inclusivelyUsesResources, string[] requiredCapabilities, string[] duplicateByDimensions, string[] categories, string isolationTag, bool isAtomic, uint threadCount, TestSettingOverrides settingOverrides)
        {
            return new TestDiscoveryData
                   {
                       _exclusivelyUsesResources = exclusivelyUsesResources ?? new string[0],
                       _inclusivelyUsesResources = inclusivelyUsesResources ?? new string[0],
                       _requiredCapabilities = new CapabilitySet(requiredCapabilities ?? new string[0]),
                       _isolationTag = isolationTag ?? string.Empty,
                       _testFrameworkName = sourceTest.TestFrameworkName,
                       _frameworkMetadata = sourceTest.FrameworkMetadata,
                       _classMethod = sourceTest.ClassMethod,
                       _shortDisplayName = sourceTest.ShortDisplayName,
                       FixtureIsAtomic = sourceTest.FixtureIsAtomic | isAtomic,
                       IsExplicit = sourceTest.IsExplicit,
                       _categories = sourceTest.Categories.Concat(categories).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c).ToArray(),
                       FrameworkTimeout = sourceTest.FrameworkTimeout,
                       _duplicateByDimensions = duplicateByDimensions,
                       _threadCount = threadCount,
                       _settingOverrides = settingOverrides,
                   };
        }

        /// <summary>
        /// Only the framework name, a class-only signature built from the child's
        /// namespace-qualified class name, the child's short display name and its atomic flag are
        /// copied. Every other member keeps its field default: empty arrays and metadata, an empty
        /// capability set, new overrides, thread count 0 and a default timeout.
        /// </summary>
        public static TestDiscoveryData CreateForFixtureTest(TestDiscoveryData childTestWithinFixture)
        {
            return new TestDiscoveryData
                   {
                       _testFrameworkName = childTestWithinFixture.TestFrameworkName,
                       _classMethod = ClassMethodSignature.CreateForClass(childTestWithinFixture.ClassMethod.ClassNameWithNamespace),
                       _shortDisplayName = childTestWithinFixture.ShortDisplayName,
                       FixtureIsAtomic = childTestWithinFixture.FixtureIsAtomic,
                   };
        }

        #endregion

        public TestSettingOverrides SettingOverrides => _settingOverrides;

        public Timeout FrameworkTimeout { get; private set; }

        public uint ThreadCount => _threadCount;

        /// <summary>
        /// Null when no class method signature is set. GetAllNamespaces depends on this.
        /// </summary>
        public string Namespace => _classMethod?.Namespace;

        public string[] ExclusivelyUsesResources => _exclusivelyUsesResources;

        public string[] DuplicateByDimensions => _duplicateByDimensions;

        public CapabilitySet RequiredCapabilities => _requiredCapabilities;

        public string[] InclusivelyUsesResources => _inclusivelyUsesResources;

        public string TestFrameworkName => _testFrameworkName;

        public Dictionary<string, string> FrameworkMetadata => _frameworkMetadata;

        public string IsolationTag => _isolationTag;

        public ClassMethodSignature ClassMethod => _classMethod;
        public string ShortDisplayName => _shortDisplayName;

        public string[] Categories
        {
            get => _categories;
            set => _categories = value;
        }

        public bool FixtureIsAtomic { get; private set; }
        public bool IsExplicit { get; private set; }

        private uint _threadCount;
        /// <summary>
        /// These field defaults are the values the fixture factory leaves in place, because it sets
        /// none of them.
        /// </summary>
        private TestSettingOverrides _settingOverrides = new TestSettingOverrides();

        [CacheContentsForSerialization] private string[] _exclusivelyUsesResources = new string[0];
        [CacheContentsForSerialization] private string[] _duplicateByDimensions = new string[0];
        [CacheContentsForSerialization] private string[] _inclusivelyUsesResources = new string[0];
        [CacheContentsForSerialization] private string[] _categories = new string[0];
        [CacheForSerialization] private string _testFrameworkName;
        
        private CapabilitySet _requiredCapabilities = new CapabilitySet();
        [CacheContentsForSerialization] private Dictionary<string, string> _frameworkMetadata = new Dictionary<string, string>();

        [CacheForSerialization] private string _isolationTag = string.Empty;


        [CacheForSerialization] private ClassMethodSignature _classMethod;
        [CacheForSerialization] private string _shortDisplayName;

        /// <summary>
        /// Private, so records can only be built through the factories, whose object initializers
        /// can assign the private fields.
        /// </summary>
        private TestDiscoveryData() { }

        /// <summary>
        /// Returns every namespace prefix from outermost to full. For example, "A.B.C" gives
        /// ["A","A.B","A.B.C"]. A null namespace gives an empty array.
        /// </summary>
        public IList<string> GetAllNamespaces()
        {
            if (Namespace == null)
                return new string[0];

            var namespaces = new List<string>();
            var sb = new StringBuilder();

            var namespaceSplit = Namespace.Split(new[] { '.' });
            for (int i = 0; i < namespaceSplit.Length; i++)
            {
                if (i > 0)
                    sb.Append('.');

                sb.Append(namespaceSplit[i]);
                namespaces.Add(sb.ToString());
            }

            return namespaces;
        }

        /// <summary>
        /// other must not be null. The checks run in order and return at the first difference
        /// found. Because a differing metadata value returns right away, FrameworkMetadataDifferent
        /// does not mean the later checks would pass: setting overrides, timeout and any remaining
        /// metadata keys are never examined in that case.
        /// </summary>
        public DiscoveryDataComparisonResult CompareTo(TestDiscoveryData other)
        {
            if (ThreadCount != other.ThreadCount)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (!ExclusivelyUsesResources.IsIdenticalTo(other.ExclusivelyUsesResources))
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (!Categories.IsIdenticalTo(other.Categories))
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (!InclusivelyUsesResources.IsIdenticalTo(other.InclusivelyUsesResources))
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (RequiredCapabilities != other.RequiredCapabilities)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (!DuplicateByDimensions.IsIdenticalTo(other.DuplicateByDimensions))
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (ClassMethod == null && other.ClassMethod != null)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (ClassMethod != null && other.ClassMethod == null)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            // Both signatures are known to be non-null here, and only their Id values are
            // compared.
            if (ClassMethod != null && ClassMethod.Id != other.ClassMethod.Id)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (IsolationTag != other.IsolationTag)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (IsExplicit != other.IsExplicit)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (FixtureIsAtomic != other.FixtureIsAtomic)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (ShortDisplayName != other.ShortDisplayName)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (TestFrameworkName != other.TestFrameworkName)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;
            
            if (FrameworkMetadata == null && other.FrameworkMetadata != null)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (FrameworkMetadata != null && other.FrameworkMetadata == null)
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            if (FrameworkMetadata != null)
            {
                // Matching counts, plus every key of this record being found in the other, means
                // the two key sets are equal. A missing key therefore counts as critical.
                if (FrameworkMetadata.Count != other.FrameworkMetadata.Count)
                    return DiscoveryDataComparisonResult.CriticalDataDifferent;

                foreach (var metadata in FrameworkMetadata)
                {
                    if (!other.FrameworkMetadata.ContainsKey(metadata.Key))
                        return DiscoveryDataComparisonResult.CriticalDataDifferent;

                    // String inequality compares values ordinally, so a change in letter case
                    // alone counts as different.
                    if (other.FrameworkMetadata[metadata.Key] != metadata.Value)
                        return DiscoveryDataComparisonResult.FrameworkMetadataDifferent;
                }
            }

            if (!SettingOverrides.IsIdenticalTo(other.SettingOverrides))
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            // The static object.Equals treats two null timeouts as equal and otherwise uses the
            // timeout's own Equals.
            if (!Equals(FrameworkTimeout, other.FrameworkTimeout))
                return DiscoveryDataComparisonResult.CriticalDataDifferent;

            return DiscoveryDataComparisonResult.Identical;
        }

        /// <summary>
        /// NoChanges and DataChangedCritically are aliases with the same values as Identical and
        /// CriticalDataDifferent.
        /// </summary>
        public enum DiscoveryDataComparisonResult
        {
            Identical,
            CriticalDataDifferent,
            FrameworkMetadataDifferent,

            NoChanges = Identical,
            DataChangedCritically = CriticalDataDifferent
        }
    }
}

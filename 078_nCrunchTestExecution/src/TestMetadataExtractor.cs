/*
 * Works out NCrunch scheduling metadata for each discovered test from NCrunch attributes, which it
 * matches by full type name. It reads them at three levels: the test member, the fixture type, and
 * the assembly. The constructor reads the assembly-level attributes once and keeps them in fields,
 * and every later call reuses them. InjectNCrunchMetadataIntoFrameworkTest gathers resource usage,
 * isolation, categories, required capabilities and atomicity for one split test and wraps them in
 * a DiscoveredTest. In each list, member values come first, then fixture values, then assembly
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public class TestMetadataExtractor
    {
        /// <summary>
        /// Assembly-level flags, computed once, which apply to every test whose applicable member
        /// is not null.
        /// </summary>
        private readonly bool _assemblyMarkedWithIsolated;
        private readonly bool _assemblyMarkedWithSerial;
        private readonly bool _assemblyMarkedWithAtomic;
        /// <summary>
        /// Assembly-level values that are appended after member and fixture values for every test.
        /// </summary>
        private readonly IList<string> _assemblyLevelExclusiveValues;
        private readonly IList<string> _assemblyLevelInclusiveValues;
        private readonly IList<string> _assemblyLevelRequiredCapabilityValues;
        private readonly IList<string> _assemblyLevelCategoryValues;
        private readonly IList<string> _assemblyLevelDistributeByCapabilities;

        private const string _distributeByCapabilitiesAttributeName = "NCrunch.Framework.DistributeByCapabilitiesAttribute";
        private const string _isolatedAttributeName = "NCrunch.Framework.IsolatedAttribute";
        private const string _exclusiveAttributeName = "NCrunch.Framework.ExclusivelyUsesAttribute";
        private const string _requiredCapabilityAttributeName = "NCrunch.Framework.RequiresCapabilityAttribute";
        private const string _inclusiveAttributeName = "NCrunch.Framework.InclusivelyUsesAttribute";
        private const string _categoryAttributeName = "NCrunch.Framework.CategoryAttribute";
        private const string _serialAttributeName = "NCrunch.Framework.SerialAttribute";
        private const string _atomicAttributeName = "NCrunch.Framework.AtomicAttribute";

        public TestMetadataExtractor(ReflectedAssembly assembly)
        {
            _assemblyMarkedWithIsolated = assembly.Attributes.Any(a => (a.AttributeType.FullName == _isolatedAttributeName));
            _assemblyMarkedWithSerial = assembly.Attributes.Any(a => (a.AttributeType.FullName == _serialAttributeName));
            _assemblyMarkedWithAtomic = assembly.Attributes.Any(a => (a.AttributeType.FullName == _atomicAttributeName));

            // Each list is built by passing one of the value extractors below, which turns one
            // attribute into its string values.
            _assemblyLevelExclusiveValues = assembly.GetValuesFromNamedAttribute(_exclusiveAttributeName, getResourceUsageValue);
            _assemblyLevelInclusiveValues = assembly.GetValuesFromNamedAttribute(_inclusiveAttributeName, getResourceUsageValue);
            _assemblyLevelRequiredCapabilityValues = assembly.GetValuesFromNamedAttribute(_requiredCapabilityAttributeName, getCapabilityValue);
            _assemblyLevelCategoryValues = assembly.GetValuesFromNamedAttribute(_categoryAttributeName, getCategoryValue);
            _assemblyLevelDistributeByCapabilities = assembly.GetValuesFromNamedAttribute(_distributeByCapabilitiesAttributeName, getDistributeByCapabilitiesValue);
        }

        /// <summary>
        /// Collects capabilities in this order: member, then fixture, then assembly. It drops
        /// nulls, strips semicolons and removes duplicates case-insensitively under the current
        /// culture, keeping the first spelling. For example, "Gpu;", "gpu" and null become just
        /// "Gpu".
        /// </summary>
        public string[] GetDistributedCapabilities(ReflectedMember testMember, ReflectedType fixtureType)
        {
            var capabilities = testMember.GetValuesFromNamedAttribute(_distributeByCapabilitiesAttributeName, getDistributeByCapabilitiesValue).ToList();
            
            // Fixture-level values are added only when the fixture differs from the member's
            // declaring type.
            if (fixtureType.FullName != testMember.DeclaringType.FullName)
                capabilities.AddRange(fixtureType.GetValuesFromNamedAttribute(_distributeByCapabilitiesAttributeName, getDistributeByCapabilitiesValue));

            capabilities.AddRange(_assemblyLevelDistributeByCapabilities);

            return capabilities.Where(r => r != null).Select(r => r.Replace(";", "")).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// Constructor arguments take precedence and are each converted with ToString. Otherwise
        /// the Capabilities property is cast to string[], and that cast throws if the property
        /// holds anything else.
        /// </summary>
        private string[] getDistributeByCapabilitiesValue(ReflectedAttribute attribute)
        {
            var constructorParameterValues = attribute.TryGetConstructorParameters();
            if (constructorParameterValues != null)
                return constructorParameterValues.Select(v => v.ToString()).ToArray();

            return (string[])attribute.GetPropertyValue("Capabilities");
        }

        /// <summary>
        /// Produces one DiscoveredTest per split test, so the same framework test can appear once
        /// for each distributed capability.
        /// </summary>
        public DiscoveredTest InjectNCrunchMetadataIntoFrameworkTest(SplitFrameworkTest splitTest)
        {
            var testMember = splitTest.Test.ApplicableMember;
            // Without an entry-point method, the test carries TransientClassMethodIdentifier.Null
            // instead.
            var transientEntryPointIdentifier = splitTest.Test.MethodContainingEntryPoint == null ? TransientClassMethodIdentifier.Null : splitTest.Test.MethodContainingEntryPoint.GetTransientIdentifier();

            // Without an applicable member, the test gets empty lists, no isolation tag and is not
            // atomic, even when the assembly carries those attributes.
            if (testMember != null)
            {
                var resourceUsage = extractResourceUsageMetadataForTest(splitTest.Test, testMember);
                var isolationTag = extractIsolationMetadataForTest(splitTest.Test, testMember);
                var categories = extractCategoryMetadataForTest(splitTest.Test.FixtureType, testMember);
                var requiredCapabilities = extractRequiredCapabilityMetadataForTest(splitTest, testMember);
                var isAtomic = checkIsAtomic(splitTest.Test);
                
                return new DiscoveredTest(splitTest.SplitTestName, TestDiscoveryData.CreateForChildTest(splitTest.Test, resourceUsage.ExclusivelyUsesResources, resourceUsage.InclusivelyUsesResources, requiredCapabilities, categories, isolationTag, isAtomic), transientEntryPointIdentifier);
            }

            return new DiscoveredTest(splitTest.SplitTestName, TestDiscoveryData.CreateForChildTest(splitTest.Test, new string[0], new string[0], new string[0], new string[0], null, false), transientEntryPointIdentifier);
        }

        /// <summary>
        /// The assembly flag short-circuits the check. Otherwise only the fixture's attributes,
        /// including inherited ones, are checked; attributes on the test member are not consulted
        /// here.
        /// </summary>
        private bool checkIsAtomic(FrameworkTest test)
        {
            if (_assemblyMarkedWithAtomic)
                return true;

            return test.FixtureType.AttributesWithInheritance.Any(t => t.AttributeType.FullName == _atomicAttributeName);
        }

        /// <summary>
        /// Builds required capabilities from the member, the split's own distributed capability,
        /// the fixture and the assembly, in that order. It then filters them the same way
        /// GetDistributedCapabilities does.
        /// </summary>
        private string[] extractRequiredCapabilityMetadataForTest(SplitFrameworkTest splitTest, ReflectedMember testMethod)
        {
            var testType = splitTest.Test.FixtureType; 
            var requiredCapabilities = testMethod.GetValuesFromNamedAttribute(_requiredCapabilityAttributeName, getCapabilityValue).ToList();

            // Adding the split's capability makes this copy of the test require the capability it
            // was split out for.
            if (splitTest.DistributedCapability != null)
                requiredCapabilities.Add(splitTest.DistributedCapability);

            if (testType.FullName != testMethod.DeclaringType.FullName)
                requiredCapabilities.AddRange(testType.GetValuesFromNamedAttribute(_requiredCapabilityAttributeName, getCapabilityValue));

            requiredCapabilities.AddRange(_assemblyLevelRequiredCapabilityValues);

            return requiredCapabilities.Where(r => r != null).Select(r => r.Replace(";", "")).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// Uses Cast&lt;string&gt; rather than ToString, so any constructor argument that is not a
        /// string throws InvalidCastException. The property fallback yields a single value, which
        /// may be null.
        /// </summary>
        private string[] getCapabilityValue(ReflectedAttribute attribute)
        {
            var constructorParameterValues = attribute.TryGetConstructorParameters();
            if (constructorParameterValues != null)
                return constructorParameterValues.Cast<string>().ToArray();

            return new[] { (string)attribute.GetPropertyValue("CapabilityName") };
        }

        /// <summary>
        /// Unlike the capability lists, categories are returned as gathered, in member, fixture,
        /// assembly order. Nulls and duplicates are not removed.
        /// </summary>
        private string[] extractCategoryMetadataForTest(ReflectedType testType, ReflectedMember testMethod)
        {
            var categories = testMethod.GetValuesFromNamedAttribute(_categoryAttributeName, getCategoryValue).ToList();

            if (testType.FullName != testMethod.DeclaringType.FullName)
                categories.AddRange(testType.GetValuesFromNamedAttribute(_categoryAttributeName, getCategoryValue));

            categories.AddRange(_assemblyLevelCategoryValues);

            return categories.ToArray();
        }

        private string[] getCategoryValue(ReflectedAttribute attribute)
        {
            var constructorParameterValues = attribute.TryGetConstructorParameters();
            if (constructorParameterValues != null)
                return constructorParameterValues.Cast<string>().ToArray();

            return new[] { (string)attribute.GetPropertyValue("Category") };
        }

        /// <summary>
        /// Gathers exclusive and inclusive resource names from the member, the fixture when it
        /// differs from the declaring type, and the assembly. It then adds the "Test Runner"
        /// resource to exactly one of the two lists.
        /// </summary>
        private ResourceSet extractResourceUsageMetadataForTest(FrameworkTest test, ReflectedMember testMember)
        {
            var exclusiveList = testMember.GetValuesFromNamedAttribute<string>(_exclusiveAttributeName, getResourceUsageValue).ToList();
            var inclusiveList = testMember.GetValuesFromNamedAttribute<string>(_inclusiveAttributeName, getResourceUsageValue).ToList();

            var testType = test.FixtureType;
            var testHasSerial = testHasSerialAttribute(testMember, testType);
            
            if (testType.FullName != testMember.DeclaringType.FullName)
            {
                exclusiveList.AddRange(testType.GetValuesFromNamedAttribute<string>(_exclusiveAttributeName, getResourceUsageValue));
                inclusiveList.AddRange(testType.GetValuesFromNamedAttribute<string>(_inclusiveAttributeName, getResourceUsageValue));                
            }

            exclusiveList.AddRange(_assemblyLevelExclusiveValues);
            inclusiveList.AddRange(_assemblyLevelInclusiveValues);

            // Every test claims "Test Runner": serial tests claim it exclusively, and all others
            // claim it inclusively.
            if (testHasSerial)
                exclusiveList.Add("Test Runner");
            else
                inclusiveList.Add("Test Runner");

            // Distinct here uses the default string comparer, so it is case-sensitive, unlike the
            // capability lists. ResourceSet takes the inclusive list first.
            return new ResourceSet(inclusiveList.Distinct().ToArray(), exclusiveList.Distinct().ToArray());
        }

        /// <summary>
        /// A test counts as serial when the attribute is on the member or fixture (inheritance
        /// included) or on the assembly.
        /// </summary>
        private bool testHasSerialAttribute(ReflectedMember testMember, ReflectedType testType)
        {
            return testMember.ImplementsAttributeWithInheritance(_serialAttributeName) || 
                testType.AttributesWithInheritance.Any(t => t.AttributeType.FullName == _serialAttributeName) ||
                _assemblyMarkedWithSerial;
        }

        /// <summary>
        /// An Isolated member yields the full test name, so that test gets its own tag. An Isolated
        /// fixture or assembly yields the fixture name, so all tests in the fixture share one tag.
        /// Null means the test is not isolated.
        /// </summary>
        private string extractIsolationMetadataForTest(FrameworkTest test, ReflectedMember testMethod)
        {
            if( testMethod.ImplementsAttributeWithInheritance(_isolatedAttributeName) )
            {
                return test.TestName.ToString();
            }
            if( test.FixtureType.HasAttributeWithTypeNameWithInheritance(_isolatedAttributeName) || _assemblyMarkedWithIsolated )
            {
                return test.TestName.TestFixtureName.ToString();
            }
            return null; // Not marked @ Isolated
        }

        /// <summary>
        /// Non-null constructor arguments are used first. An empty argument list falls back to the
        /// attribute's full type name. Otherwise the ResourceNames property is used, and the full
        /// type name again when that is null or empty. For example, a bare ExclusivelyUses
        /// attribute yields "NCrunch.Framework.ExclusivelyUsesAttribute" as its resource.
        /// </summary>
        private string[] getResourceUsageValue(ReflectedAttribute attribute)
        {
            var constructorParameterValues = attribute.TryGetConstructorParameters();
            if (constructorParameterValues != null)
            {
                if (!constructorParameterValues.Any())
                    return new[] { attribute.AttributeType.FullName };
                return constructorParameterValues.Select(v => v.ToString()).ToArray();
            }

            var resourceNames = (string[])attribute.GetPropertyValue("ResourceNames");
            if( resourceNames != null && resourceNames.Any())
            {
                return resourceNames.Select(v => v.ToString()).ToArray();
            }

            return new[] { attribute.AttributeType.FullName };
        }

        /// <summary>
        /// Pairs the two resource lists. Its constructor order, inclusive then exclusive, is the
        /// reverse of the order passed to CreateForChildTest.
        /// </summary>
        private class ResourceSet
        {
            public ResourceSet(string[] inclusivelyUsesResources, string[] exclusivelyUsesResources)
            {
                InclusivelyUsesResources = inclusivelyUsesResources;
                ExclusivelyUsesResources = exclusivelyUsesResources;
            }

            public string[] InclusivelyUsesResources { get; private set; }
            public string[] ExclusivelyUsesResources { get; private set; }            
        }
    }
}

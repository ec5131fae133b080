/*
 * Builds per-test NCrunch metadata for a split framework test by merging attributes from four
 * places: the test member, the fixture type, the member's declaring type, and the owning
 * DiscoveredTestAssembly. Most extract methods read the member first. They read the fixture only
 * when its FullName differs from the member's declaring type, then append the assembly-level
 * lists. Most lists are then cleaned by dropping nulls, stripping semicolons and removing
 * duplicates case-insensitively. When _applicableMember is null, the capability and dimension
 * getters return empty arrays, and InjectNCrunchMetadataIntoFrameworkTest returns empty metadata
 * with a thread count of 1. The private extract methods are reached only after that null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
	public class DiscoveredTestMember : IDiscoveredTestMember
	{
		private readonly ReflectedMember _applicableMember;
		/// <summary>
		/// This is passed unchanged into every DiscoveredTest this object creates.
		/// </summary>
		private readonly TransientClassMethodIdentifier _methodContainingEntryPoint;
		/// <summary>
		/// The fixture can differ from _applicableMember.DeclaringType. That is why several methods
		/// compare their FullName values before reading fixture attributes.
		/// </summary>
		private readonly ReflectedType _fixtureType;
		private readonly DiscoveredTestAssembly _assembly;

		public DiscoveredTestMember(ReflectedMember applicableMember, TransientClassMethodIdentifier methodContainingEntryPoint, ReflectedType fixtureType, DiscoveredTestAssembly assembly)
		{
			_applicableMember = applicableMember;
			_methodContainingEntryPoint = methodContainingEntryPoint;
			_fixtureType = fixtureType;
			_assembly = assembly;
		}

		/// <summary>
		/// Member values come first, and a case-insensitive Distinct keeps the first occurrence, so
		/// the member's spelling wins. For example, member { "GPU" } plus assembly { "gpu", "x;y" }
		/// gives { "GPU", "xy" }.
		/// </summary>
		public string[] GetDistributedCapabilities()
		{
			if (_applicableMember == null)
				return Empty<string>.Array;

			var distributions = _applicableMember.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.DistributeByCapabilitiesAttributeName, _assembly.GetDistributeByCapabilitiesValue, true).ToList();

			// If the test is defined in another fixture class, we need to check it for distributed attributes too
			if (_fixtureType.FullName != _applicableMember.DeclaringType.FullName)
			{
				distributions.AddRange(_fixtureType.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.DistributeByCapabilitiesAttributeName, _assembly.GetDistributeByCapabilitiesValue));
			}

			distributions.AddRange(_assembly.AssemblyLevelDistributeByCapabilities);

			return distributions.Where(r => r != null).Select(r => r.Replace(";", "")).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
		}

		/// <summary>
		/// This mirrors GetDistributedCapabilities, but for the DuplicateByDimensions attribute.
		/// </summary>
		public string[] GetDuplicatedDimensions()
		{
			if (_applicableMember == null)
				return Empty<string>.Array;

			var dimensions = _applicableMember.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.DuplicateByDimensionsAttributeName, _assembly.GetDuplicateByDimensionsValue, true).ToList();

			// If the test is defined in another fixture class, we need to check it for dimension attributes too
			if (_fixtureType.FullName != _applicableMember.DeclaringType.FullName)
			{
				dimensions.AddRange(_fixtureType.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.DuplicateByDimensionsAttributeName, _assembly.GetDuplicateByDimensionsValue));
			}

			dimensions.AddRange(_assembly.AssemblyLevelDuplicateByDimensions);

			return dimensions.Where(r => r != null).Select(r => r.Replace(";", "")).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
		}

		public DiscoveredTest InjectNCrunchMetadataIntoFrameworkTest(SplitFrameworkTest splitTest)
		{
			if (_applicableMember != null)
			{
				var resourceUsageMetadata = extractResourceUsageMetadataForTest(splitTest.Test);
				var isolation = extractIsolationMetadataForTest(splitTest.Test);
				// Categories are read from _fixtureType, not from splitTest.
				var categories = extractCategoryMetadataForTest(_fixtureType);
				var requiredCapabilities = extractRequiredCapabilityMetadataForTest(splitTest);
				var dimensions = extractDimensionMetadataForTest(splitTest);
				var isAtomic = checkIsAtomic(splitTest.Test);
				var settingOverrides = extractSettingOverridesForTest(splitTest);
				var threadCount = extractThreadCountForTest(splitTest);

				return new DiscoveredTest(splitTest.SplitTestName, 
					TestDiscoveryData.CreateForChildTest(splitTest.Test, resourceUsageMetadata.ExclusivelyUsesResources, resourceUsageMetadata.InclusivelyUsesResources, requiredCapabilities, dimensions, categories, isolation, isAtomic, threadCount, settingOverrides),
					_methodContainingEntryPoint);
			}

			// Without a member there is no metadata: empty arrays, null isolation, not atomic, one
			// thread, and empty overrides.
			return new DiscoveredTest(splitTest.SplitTestName, 
				TestDiscoveryData.CreateForChildTest(splitTest.Test, new string[0], new string[0], new string[0], new string[0], new string[0], null, false, 1, new TestSettingOverrides()),
				_methodContainingEntryPoint);
		}

		/// <summary>
		/// Precedence runs member, then fixture, then declaring type, then assembly, then 1. For
		/// example, if the member has no UsesThreads attribute but the fixture has UsesThreads(4),
		/// the result is 4 and nothing further is read.
		/// </summary>
		private uint extractThreadCountForTest(SplitFrameworkTest splitTest)
		{
			var fromMember = getThreadCount(() => _applicableMember.GetValuesFromNamedAttribute<int>(DiscoveredTestAssembly.UsesThreadsAttributeName, _assembly.GetThreadCountValue, false));
			if (!fromMember.HasValue)
			{
				var fromFixture = getThreadCount(() => _fixtureType.GetValuesFromNamedAttribute<int>(DiscoveredTestAssembly.UsesThreadsAttributeName, _assembly.GetThreadCountValue));
				if (!fromFixture.HasValue)
				{
					var fromDeclaringType = getThreadCount(() => _applicableMember.DeclaringType.GetValuesFromNamedAttribute<int>(DiscoveredTestAssembly.UsesThreadsAttributeName, _assembly.GetThreadCountValue));
					if (!fromDeclaringType.HasValue)
						return _assembly.AssemblyUsesThreads ?? 1;
					return fromDeclaringType.GetValueOrDefault();
				}
				return fromFixture.GetValueOrDefault();
			}
			return fromMember.GetValueOrDefault();
		}

		/// <summary>
		/// The result is null only when no value was found, which lets the caller fall through to
		/// the next level. A zero or negative count returns 1 rather than null. So UsesThreads(0)
		/// on the member still stops the search and yields 1.
		/// </summary>
		private uint? getThreadCount(Func<IList<int>> getFunc)
		{
			var results = getFunc();
			if (results.Count == 0)
				return null;

			var threads = results.First();
			if (threads <= 0)
				return 1;

			return (uint)threads;
		}

		/// <summary>
		/// The member's own attributes are not consulted. Atomic comes only from the assembly flag
		/// or the fixture's attributes, including inherited ones.
		/// </summary>
		private bool checkIsAtomic(FrameworkTest test)
		{
			if (_assembly.AssemblyMarkedWithAtomic)
				return true;

			return _fixtureType.AttributesWithInheritance.Any(t => t.AttributeType.FullName == DiscoveredTestAssembly.AtomicAttributeName);
		}

		/// <summary>
		/// For each setting, the member's value becomes a test-level override. The fixture's value
		/// becomes a fixture-level override, and the assembly value is used as the fixture-level
		/// override only when the fixture has none. Both levels can be set for the same setting.
		/// </summary>
		private TestSettingOverrides extractSettingOverridesForTest(SplitFrameworkTest splitTest)
		{
			var settingOverrides = new TestSettingOverrides();

			foreach (var settingName in TestSettingNames.Names)
			{
				var attributeName = TestSettingNames.GetAttributeName(settingName);

				var settingValue = _applicableMember.GetValuesFromNamedAttribute<string>(attributeName, _assembly.GetSettingValue, false).FirstOrDefault();
				if (settingValue != null)
					settingOverrides.SetTestLevelOverride(settingName, settingValue);

				settingValue = _fixtureType.GetValuesFromNamedAttribute<string>(attributeName, _assembly.GetSettingValue).FirstOrDefault();
				if (settingValue != null)
					settingOverrides.SetFixtureLevelOverride(settingName, settingValue);
				else
				{
					// The lookup key is the attribute name, which matches how
					// DiscoveredTestAssembly stores its overrides. A null result means the
					// assembly has no value.
					var assemblyValue = _assembly.AssemblyLevelSettingOverrides.TryGet(attributeName);
					if (assemblyValue != null)
						settingOverrides.SetFixtureLevelOverride(settingName, assemblyValue);
				}
			}

			return settingOverrides;
		}

		private string[] extractRequiredCapabilityMetadataForTest(SplitFrameworkTest splitTest)
		{
			var requiredCapabilities = _applicableMember.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.RequiredCapabilityAttributeName, _assembly.GetCapabilityValue, true).ToList();
			// The split test's own DistributedCapability, when set, is added as a required
			// capability after the member's values.
			if (splitTest.DistributedCapability != null)
				requiredCapabilities.Add(splitTest.DistributedCapability);

			// If the test is defined in another fixture class, we need to check it for capability attributes too
			if (_fixtureType.FullName != _applicableMember.DeclaringType.FullName)
			{
				requiredCapabilities.AddRange(_fixtureType.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.RequiredCapabilityAttributeName, _assembly.GetCapabilityValue));
			}

			requiredCapabilities.AddRange(_assembly.AssemblyLevelRequiredCapabilityValues);

			return requiredCapabilities.Where(r => r != null).Select(r => r.Replace(";", "")).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
		}

		private string[] extractDimensionMetadataForTest(SplitFrameworkTest splitTest)
		{
			var dimensions = _applicableMember.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.DuplicateByDimensionsAttributeName, _assembly.GetDuplicateByDimensionsValue, true).ToList();
			// The split test's DuplicateByDimension, when set, is added as a dimension after the
			// member's values.
			if (splitTest.DuplicateByDimension != null)
				dimensions.Add(splitTest.DuplicateByDimension);

			// If the test is defined in another fixture class, we need to check it for dimension attributes too
			if (_fixtureType.FullName != _applicableMember.DeclaringType.FullName)
			{
				dimensions.AddRange(_fixtureType.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.DuplicateByDimensionsAttributeName, _assembly.GetDuplicateByDimensionsValue));
			}

			dimensions.AddRange(_assembly.AssemblyLevelDuplicateByDimensions);

			return dimensions.Where(r => r != null).Select(r => r.Replace(";", "")).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
		}

		/// <summary>
		/// Unlike the other lists, categories keep nulls, semicolons and duplicates, and they are
		/// returned in order: member, then fixture, then assembly.
		/// </summary>
		private string[] extractCategoryMetadataForTest(ReflectedType testType)
		{
			var categories = _applicableMember.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.CategoryAttributeName, _assembly.GetCategoryValue, true).ToList();

			if (testType.FullName != _applicableMember.DeclaringType.FullName)
			{
				categories.AddRange(testType.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.CategoryAttributeName, _assembly.GetCategoryValue));
			}

			categories.AddRange(_assembly.AssemblyLevelCategoryValues);

			return categories.ToArray();
		}

		private ResourceSet extractResourceUsageMetadataForTest(FrameworkTest test)
		{
			var exclusiveResources = _applicableMember.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.ExclusiveAttributeName, _assembly.GetResourceUsageValue, true).ToList();
			var inclusiveResources = _applicableMember.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.InclusiveAttributeName, _assembly.GetResourceUsageValue, true).ToList();
			
			// Serial is decided before the lists are built, and it considers the member, the
			// fixture and the assembly.
			var fixtureHasSerialAttribute = testHasSerialAttribute(_fixtureType);

			// If the test is defined in another fixture class, we need to check it for resource-usage attributes too
			if (_fixtureType.FullName != _applicableMember.DeclaringType.FullName)
			{
				exclusiveResources.AddRange(_fixtureType.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.ExclusiveAttributeName, _assembly.GetResourceUsageValue));
				inclusiveResources.AddRange(_fixtureType.GetValuesFromNamedAttribute<string>(DiscoveredTestAssembly.InclusiveAttributeName, _assembly.GetResourceUsageValue));
			}

			exclusiveResources.AddRange(_assembly.AssemblyLevelExclusiveValues);
			inclusiveResources.AddRange(_assembly.AssemblyLevelInclusiveValues);

			// Every test gets the "Test Runner" resource: exclusively when serial, inclusively
			// otherwise.
			if (fixtureHasSerialAttribute)
				exclusiveResources.Add("Test Runner");
			else
				inclusiveResources.Add("Test Runner");
			
			// Distinct here uses the default case-sensitive comparison, and semicolons are kept.
			// The constructor takes the inclusive array first, which is the reverse of the order
			// CreateForChildTest receives them.
			return new ResourceSet(inclusiveResources.Distinct().ToArray(), exclusiveResources.Distinct().ToArray());
		}

		/// <summary>
		/// Each check includes inherited attributes. The assembly flag is the last fallback.
		/// </summary>
		private bool testHasSerialAttribute(ReflectedType testType)
		{
			if (_applicableMember.ImplementsAttributeWithInheritance(DiscoveredTestAssembly.SerialAttributeName))
				return true;

			if (testType.AttributesWithInheritance.Any(t => t.AttributeType.FullName == DiscoveredTestAssembly.SerialAttributeName))
				return true;

			if (_assembly.AssemblyMarkedWithSerial)
				return true;

			return false;
		}

		/// <summary>
		/// The returned key depends on where Isolated is applied. On the member it is the full test
		/// name, so the value is unique to the test. On the fixture or assembly it is the fixture
		/// name, which all tests in that fixture share. null means not isolated.
		/// </summary>
		private string extractIsolationMetadataForTest(FrameworkTest test)
		{
			if (_applicableMember.ImplementsAttributeWithInheritance(DiscoveredTestAssembly.IsolatedAttributeName))
			{
				return test.TestName.ToString();
			}

			if (_fixtureType.HasAttributeWithTypeNameWithInheritance(DiscoveredTestAssembly.IsolatedAttributeName) ||
				_assembly.AssemblyMarkedWithIsolated)
			{
				return test.TestName.TestFixtureName.ToString();
			}

			return null;
		}

		/// <summary>
		/// This pairs the two resource arrays. The constructor parameter order is inclusive first,
		/// so swapping the arguments would silently exchange exclusive and inclusive usage.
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

/*
 * Reads NCrunch framework attributes on a test assembly once, in the constructor, and stores the
 * results in public fields: presence flags, value lists, an optional thread count and setting
 * overrides. Attributes are matched only by comparing AttributeType.FullName against the name
 * constants, not by type identity. The public extractor methods turn one attribute into values,
 * using the constructor arguments when TryGetConstructorParameters returns non-null and otherwise
 * a named property. DiscoveredTestMember passes these same extractors to member and fixture
 * lookups, and uses the assembly-level fields as its last fallback.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
	public class DiscoveredTestAssembly
	{
		/// <summary>
		/// These full names are compared as strings against each attribute's type name, so any
		/// attribute type with a matching full name counts, whatever assembly defines it.
		/// </summary>
		public const string DuplicateByDimensionsAttributeName = "NCrunch.Framework.DuplicateByDimensionsAttribute";
		public const string DistributeByCapabilitiesAttributeName = "NCrunch.Framework.DistributeByCapabilitiesAttribute";
		public const string IsolatedAttributeName = "NCrunch.Framework.IsolatedAttribute";
		public const string ExclusiveAttributeName = "NCrunch.Framework.ExclusivelyUsesAttribute";
		public const string RequiredCapabilityAttributeName = "NCrunch.Framework.RequiresCapabilityAttribute";
		public const string InclusiveAttributeName = "NCrunch.Framework.InclusivelyUsesAttribute";
		public const string CategoryAttributeName = "NCrunch.Framework.CategoryAttribute";
		public const string SerialAttributeName = "NCrunch.Framework.SerialAttribute";
		public const string AtomicAttributeName = "NCrunch.Framework.AtomicAttribute";
		public const string UsesThreadsAttributeName = "NCrunch.Framework.UsesThreadsAttribute";

		/// <summary>
		/// Each flag is true when at least one assembly attribute has the matching full name.
		/// Attribute arguments are never read for these flags.
		/// </summary>
		public bool AssemblyMarkedWithIsolated;
		public bool AssemblyMarkedWithSerial;
		public bool AssemblyMarkedWithAtomic;
		/// <summary>
		/// This stays null when there is no UsesThreads attribute or its value is zero or negative.
		/// Members then fall back to a thread count of 1.
		/// </summary>
		public uint? AssemblyUsesThreads;
		public IList<string> AssemblyLevelExclusiveValues;
		public IList<string> AssemblyLevelInclusiveValues;
		public IList<string> AssemblyLevelRequiredCapabilityValues;
		public IList<string> AssemblyLevelCategoryValues;
		public IList<string> AssemblyLevelDistributeByCapabilities;
		public IList<string> AssemblyLevelDuplicateByDimensions;
		/// <summary>
		/// The key is the attribute name from TestSettingNames.GetAttributeName, not the setting
		/// name. The value is the first extracted value only.
		/// </summary>
		public Dictionary<string, string> AssemblyLevelSettingOverrides;

		public DiscoveredTestAssembly(ReflectedAssembly assembly)
		{
			AssemblyMarkedWithIsolated = assembly.Attributes.Any(a => a.AttributeType.FullName == IsolatedAttributeName);
			AssemblyMarkedWithSerial = assembly.Attributes.Any(a => a.AttributeType.FullName == SerialAttributeName);
			AssemblyMarkedWithAtomic = assembly.Attributes.Any(a => a.AttributeType.FullName == AtomicAttributeName);
			AssemblyLevelExclusiveValues = assembly.GetValuesFromNamedAttribute(ExclusiveAttributeName, GetResourceUsageValue);
			AssemblyLevelInclusiveValues = assembly.GetValuesFromNamedAttribute(InclusiveAttributeName, GetResourceUsageValue);
			AssemblyLevelRequiredCapabilityValues = assembly.GetValuesFromNamedAttribute(RequiredCapabilityAttributeName, GetCapabilityValue);
			AssemblyLevelCategoryValues = assembly.GetValuesFromNamedAttribute(CategoryAttributeName, GetCategoryValue);
			AssemblyLevelDistributeByCapabilities = assembly.GetValuesFromNamedAttribute(DistributeByCapabilitiesAttributeName, GetDistributeByCapabilitiesValue);
			AssemblyLevelDuplicateByDimensions = assembly.GetValuesFromNamedAttribute(DuplicateByDimensionsAttributeName, GetDuplicateByDimensionsValue);
			AssemblyLevelSettingOverrides = new Dictionary<string, string>();

			// Only the first UsesThreads attribute found is read.
			var usesThreadsAttribute = assembly.Attributes.FirstOrDefault(a => a.AttributeType.FullName == UsesThreadsAttributeName);
			if (usesThreadsAttribute != null)
			{
				var threads = GetThreadCountValue(usesThreadsAttribute);
				// The cast to uint happens only after the positive check, so a negative count
				// cannot wrap to a huge value. For example, a count of 0 leaves
				// AssemblyUsesThreads null.
				if (threads.Length > 0 && threads[0] > 0)
					AssemblyUsesThreads = (uint)threads[0];
			}

			// A setting is stored only if its attribute yields at least one value. When several
			// values exist, later ones are dropped.
			foreach (var settingName in TestSettingNames.Names)
			{
				var attributeName = TestSettingNames.GetAttributeName(settingName);
				var values = assembly.GetValuesFromNamedAttribute(attributeName, GetSettingValue);
				if (values.Any())
				{
					AssemblyLevelSettingOverrides[attributeName] = values.First();
				}
			}
		}

		/// <summary>
		/// Each constructor argument is converted with ToString. The "Capabilities" property is
		/// used only when no constructor parameters are available.
		/// </summary>
		public string[] GetDistributeByCapabilitiesValue(ReflectedAttribute attribute)
		{
			var parameters = attribute.TryGetConstructorParameters();
			if (parameters != null)
				return parameters.Select(v => v.ToString()).ToArray();

			return (string[])attribute.GetPropertyValue("Capabilities");
		}

		public string[] GetDuplicateByDimensionsValue(ReflectedAttribute attribute)
		{
			var parameters = attribute.TryGetConstructorParameters();
			if (parameters != null)
				return parameters.Select(v => v.ToString()).ToArray();

			return (string[])attribute.GetPropertyValue("Dimensions");
		}

		/// <summary>
		/// A resource attribute with no names falls back to its own type's full name. This covers
		/// both an empty constructor argument list and a null or empty ResourceNames property. For
		/// example, ExclusivelyUses with no arguments yields {
		/// "NCrunch.Framework.ExclusivelyUsesAttribute" }.
		/// </summary>
		public string[] GetResourceUsageValue(ReflectedAttribute attribute)
		{
			var parameters = attribute.TryGetConstructorParameters();
			if (parameters != null)
			{
				return !parameters.Any() ? new[] { attribute.AttributeType.FullName } : parameters.Select(v => v.ToString()).ToArray();
			}

			parameters = (string[])attribute.GetPropertyValue("ResourceNames");
			if (parameters != null && parameters.Any())
				return parameters.Select(v => v.ToString()).ToArray();

			return new[] { attribute.AttributeType.FullName };
		}

		/// <summary>
		/// Cast&lt;string&gt; is used instead of ToString, so each constructor argument must
		/// already be a string or the cast throws. The property path always returns exactly one
		/// element.
		/// </summary>
		public string[] GetCapabilityValue(ReflectedAttribute attribute)
		{
			var parameters = attribute.TryGetConstructorParameters();
			if (parameters != null)
				return parameters.Cast<string>().ToArray();

			return new[] {(string) attribute.GetPropertyValue("CapabilityName")};
		}

		/// <summary>
		/// This follows the same rules as GetCapabilityValue, but reads the "Category" property.
		/// </summary>
		public string[] GetCategoryValue(ReflectedAttribute attribute)
		{
			var parameters = attribute.TryGetConstructorParameters();
			if (parameters != null)
				return parameters.Cast<string>().ToArray();

			return new[] { (string)attribute.GetPropertyValue("Category") };
		}

		/// <summary>
		/// The property path calls ToString on "Value", so that property must be non-null.
		/// </summary>
		public string[] GetSettingValue(ReflectedAttribute attribute)
		{
			var parameters = attribute.TryGetConstructorParameters();
			if (parameters != null)
				return parameters.Select(v => v.ToString()).ToArray();

			return new[] { attribute.GetPropertyValue("Value").ToString() };
		}

		/// <summary>
		/// Only the first constructor argument is read, and it is unboxed to int. Either path
		/// returns a one-element array.
		/// </summary>
		public int[] GetThreadCountValue(ReflectedAttribute attribute)
		{
			var parameters = attribute.TryGetConstructorParameters();
			if (parameters != null)
				return new[] { (int)parameters.First() };

			return new[] { (int)attribute.GetPropertyValue("Threads") };
		}
	}
}

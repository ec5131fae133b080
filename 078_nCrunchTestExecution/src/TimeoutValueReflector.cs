/*
 * Finds a timeout in milliseconds for a test method or fixture by reading timeout attributes
 * through reflection, matching them by full type name. An assembly-level value serves as the
 * fallback. A fixture identifier is checked on its class; any other identifier is checked on the
 * method, and the more specific value wins. Only a method-level value can be marked as enforced by
 * the framework, when the method carries an NUnit timeout or an xUnit fact with a non-zero
 * Timeout. Values are read from attribute instances by property or private field name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;

namespace nCrunch.TestExecution
{
	public class TimeoutValueReflector : ITestTimeoutResolver
	{
		private readonly ReflectedAssembly _assembly;

		/// <summary>
		/// The xUnit fact attribute is listed because its Timeout property carries the value.
		/// </summary>
		private readonly string[] _allTimeoutAttributeNames =
		{
		    "NCrunch.Framework.TimeoutAttribute",
			"NUnit.Framework.TimeoutAttribute",
			"Xunit.FactAttribute",
            "Microsoft.VisualStudio.TestPlatform.UnitTestFramework.TimeoutAttribute",
            "Microsoft.VisualStudio.TestTools.UnitTesting.TimeoutAttribute"
		};

		public TimeoutValueReflector(ClrAssembly testAssembly)
		{
			_assembly = testAssembly;
		}

		public ResolvedTimeout GetTestTimeout(ClassMethodSignature classMethod)
		{
			// Stays null when no assembly-level timeout exists; callers receive that null if
			// nothing more specific is found.
			ResolvedTimeout timeout = null;

			var assemblyDefinedTimeout = _assembly
				.GetValuesFromNamedAttributes(_allTimeoutAttributeNames, getTimeoutValuesFromAttribute)
				.FirstOrDefault();

			if (assemblyDefinedTimeout.HasValue)
			{
				timeout = new ResolvedTimeout
				{
					Value = assemblyDefinedTimeout.Value, 
					IsEnforcedByFramework = false
				};
			}

			// Fixtures never reach the method lookup, and an unresolvable fixture type throws from
			// getTestTimeoutForFixture rather than falling back.
			if (classMethod.IsClassIdentifier)
			{
				var classTimeout = getTestTimeoutForFixture(classMethod.ClassNameWithNamespace);
				if (!classTimeout.HasValue)
					return timeout;

				return new ResolvedTimeout
				{
					Value = classTimeout.Value,
					IsEnforcedByFramework = false
				};
			}
			
			var methodInfo = _assembly.GetMember(classMethod);
			if (methodInfo == null)
				return timeout;

			var methodLevelTimeout = methodInfo
				.GetValuesFromNamedAttributes(_allTimeoutAttributeNames, getTimeoutValuesFromAttribute, true)
				.FirstOrDefault();

			if (!methodLevelTimeout.HasValue)
				return timeout;

			return new ResolvedTimeout
			{
				Value = methodLevelTimeout.Value,
				IsEnforcedByFramework = methodInfo.AttributesWithInheritance.Any(isTimeoutEnforcingFrameworkAttribute)
			};
		}

		private int? getTestTimeoutForFixture(string fixtureTypeName)
		{
			var fixtureType = _assembly.GetTypeByFullName(fixtureTypeName);
			if (fixtureType == null)
				throw new Exception($"Cannot resolve type {fixtureTypeName}");

			return fixtureType
				.GetValuesFromNamedAttributes(_allTimeoutAttributeNames, getTimeoutValuesFromAttribute)
				.FirstOrDefault();
		}

		private bool isTimeoutEnforcingFrameworkAttribute(ReflectedAttribute attribute)
		{
			if (attribute.AttributeType.GetInheritance().Any(t => t.FullName == "NUnit.Framework.TimeoutAttribute"))
				return true;

			if (attribute.AttributeType.GetInheritance().Any(t => t.FullName == "Xunit.FactAttribute") &&
				getValuesFromXUnitOrMSTestAttribute(attribute.AttributeObject).Any())
				return true;

			return false;
		}

		private IEnumerable<int?> getTimeoutValuesFromAttribute(ReflectedAttribute timeoutAttribute)
		{
			// Expects the CLR-backed attribute implementation; any other ReflectedAttribute fails
			// this cast.
			var attribute = ((ClrAttribute) timeoutAttribute).AttributeObject;

			var timeoutValues = new List<int?>();
			// NUnit and NCrunch values come before xUnit and MSTest ones, so a caller taking the
			// first value prefers them when one attribute yields both.
			timeoutValues.AddRange( getValuesFromNUnitOrNCrunchAttribute(attribute) );
			timeoutValues.AddRange(getValuesFromXUnitOrMSTestAttribute(attribute));
			return timeoutValues;
		}

		private IEnumerable<int?> getValuesFromNUnitOrNCrunchAttribute(object attributeInstance)
		{
		    var propertiesInfo = attributeInstance
				.GetType()
				.GetProperty("Properties", BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);

		    if (propertiesInfo == null)
		        return Empty<int?>.Array;

			// Only the first dictionary value is used, and it must be a boxed int or Cast throws.
			// When no Properties property exists at all, the field search below is never reached.
			if (propertiesInfo.GetValue(attributeInstance, null) is IDictionary)
			{
				var properties = (IDictionary)propertiesInfo.GetValue(attributeInstance, null);
				if (properties.Count == 0)
					return Empty<int?>.Array;

				return new int?[] { properties.Values.Cast<int>().First() };
			}

			// Walks from the runtime type up through its base types, because GetField with these
			// flags does not return private fields declared on a base class.
			var searchType = attributeInstance.GetType();
		    while (true)
		    {
		        var field = searchType.GetField("_timeout", BindingFlags.NonPublic | BindingFlags.Instance);
		        if (field != null)
		            return new int?[] {(int) field.GetValue(attributeInstance)};

		        if (searchType.GetBaseType() == null)
		            return Empty<int?>.Array;

		        searchType = searchType.GetBaseType();
		    }
		}

		private IEnumerable<int?> getValuesFromXUnitOrMSTestAttribute(object attributeInstance)
		{
			var propertyInfo = attributeInstance
				.GetType()
				.GetProperty("Timeout", BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);

			if (propertyInfo == null)
				return Empty<int?>.Array;

			var xunitTimeout = (int)propertyInfo.GetValue(attributeInstance, null);
			// Zero counts as no timeout, so such an attribute contributes nothing; the property
			// must hold an int or the cast throws.
			if (xunitTimeout == 0)
				return Empty<int?>.Array;

			return new int?[] { xunitTimeout };
		}
	}
}

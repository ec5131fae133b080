/*
 * Expands one test method into its test cases by scanning only the attributes declared directly on
 * it. DataRow attributes, including types derived from DataRow, add one case each, built from
 * their Data and DisplayName properties. Attributes whose type implements the ITestDataSource name
 * are called through GetData and, if it exists, GetDisplayName. A failure while handling a data
 * source replaces every case gathered so far with a single error case that holds the exception
 * text. The property lookups are cached in static fields, so all instances share them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Module.MSTest.Shared.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;

namespace nCrunch.Module.MSTest.Integration
{
	public class MSTestDynamicTestCaseResolver : IMSTestTestCaseResolver
	{
		/// <summary>
		/// These two static caches are filled from the first DataRow attribute seen and then reused
		/// for every later attribute, on every instance.
		/// </summary>
		private static PropertyInfo _displayNameProperty;
		private static PropertyInfo _dataRowDataProperty;
		private MSTestNames _names;

		public MSTestDynamicTestCaseResolver(MSTestNames names)
		{
			_names = names;
		}

		public IList<MSTestTestCase> ResolveTestCasesFromTestMethod(ReflectedMethod method)
		{
			List<MSTestTestCase> result = new List<MSTestTestCase>();

			foreach (ReflectedAttribute attribute in method.AttributesWithoutInheritance)
			{
				// The continue keeps a DataRow attribute from also being handled by the data
				// source branch below.
				if (attribute.IsOfTypeNameOrDescendedFromTypeName(_names.DataRow))
				{
					result.Add(new MSTestTestCase(resolveDataRowParameters(attribute), resolveDataRowDisplayName(attribute)));
					continue;
				}
				
				if (attribute.AttributeType.ImplementsTypeOrInterface(_names.ITestDataSource))
				{
					Exception exceptionThrown = null;

					try
					{
						// GetData is chosen by its name and a parameter count of one, not by its
						// full signature, and the first match is taken.
						var getDataMethod = attribute.AttributeType.GetMethodsWithNonRepeatingInheritance(m => m.ParameterCount == 1 && m.Name == "GetData").FirstOrDefault();
						
						if (getDataMethod == null)
							throw new UserException("Cannot find GetData method when resolving test case parameters");

						// The data source receives the method's underlying reflection object. If
						// GetData returns something that is not IEnumerable<object[]>, the cast
						// throws and the catch below handles it.
						var testData = (IEnumerable<object[]>) ((MethodBase) getDataMethod.UnderlyingMethod).Invoke(attribute.AttributeObject, new object[] {method.UnderlyingMethod});

						// This lookup may find nothing. In that case the null-conditional calls
						// below give each case a null display name.
						var getDisplayNameMethod = attribute.AttributeType.GetMethodsWithNonRepeatingInheritance(m => m.ParameterCount == 2 && m.Name == "GetDisplayName").FirstOrDefault();

						foreach (object[] parameters in testData)
						{
							string displayName = (string) ((MethodBase) getDisplayNameMethod?.UnderlyingMethod)?.Invoke(attribute.AttributeObject, new object[] {method.UnderlyingMethod, parameters});
							result.Add(new MSTestTestCase(parameters, displayName));
						}
					}
					catch (Exception e)
					{
						exceptionThrown = e;
					}

					if (exceptionThrown != null)
					{
						// Earlier DataRow cases are cleared as well. For example, two DataRow
						// attributes followed by a failing source leave one error case. Attributes
						// after the failing one can still add cases.
						result.Clear();
						result.Add(new MSTestTestCase(exceptionThrown.ToString()));
					}
				}
			}

			return result;
		}

		private string resolveDataRowDisplayName(ReflectedAttribute dataRowAttribute)
		{
			// The property is looked up on the runtime type of the first attribute that reaches
			// this method.
			if (_displayNameProperty == null)
				_displayNameProperty = dataRowAttribute.AttributeObject.GetType().GetProperty("DisplayName");

			return (string) _displayNameProperty.GetValue(dataRowAttribute.AttributeObject);
		}

		private object[] resolveDataRowParameters(ReflectedAttribute dataRowAttribute)
		{
			if (_dataRowDataProperty == null)
				_dataRowDataProperty = dataRowAttribute.AttributeObject.GetType().GetProperty("Data");

			return (object[]) _dataRowDataProperty.GetValue(dataRowAttribute.AttributeObject);
		}
	}
}

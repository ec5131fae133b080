/*
 * Finds the attribute whose full type name equals the configured ExpectedException name on a test
 * method, with inherited attributes included. It reads the attribute's expected type, derived-type
 * flag and no-exception message by reflection, then decides whether a thrown exception satisfies
 * it.
 */
using System;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;

namespace nCrunch.Module.MSTest.Integration
{
	public class MSTestExpectedException
	{
		public static MSTestExpectedException IdentifyExpectedExceptionFromMethod(MSTestNames names, ReflectedMethod method)
		{
			// The first matching attribute wins. If there is none, null is returned and no
			// instance is created.
			var attribute = method.AttributesWithInheritance.FirstOrDefault(x => x.AttributeType.FullName == names.ExpectedException);

			if (attribute == null)
				return null;

			return new MSTestExpectedException(attribute);
		}

		private readonly Type _exceptionType;
		private readonly bool _allowDerivedTypes;

		private MSTestExpectedException(ReflectedAttribute attribute)
		{
			_exceptionType = (Type)attribute.GetPropertyValue("ExceptionType");
			var allowDerivedTypesProperty = attribute.GetPropertyValue("AllowDerivedTypes");
			// If the AllowDerivedTypes property is missing (null), derived types are not allowed.
			_allowDerivedTypes = allowDerivedTypesProperty != null && (bool)allowDerivedTypesProperty;
			NoExceptionMessage = (string)attribute.GetFieldValue("m_noExceptionMessage");
		}

		public bool IsMatchForException(Exception thrownException)
		{
			if (thrownException == null)
				return false;

			// An exact runtime type match passes whether or not derived types are allowed.
			if (_exceptionType == thrownException.GetType())
				return true;

			if (_allowDerivedTypes)
			{
				var thrownExceptionReflectedType = new ClrType(new ClrAssembly(ExecutionPlatform.GetAssembly(thrownException.GetType())), thrownException.GetType());

				// Ancestors are matched by full name rather than by Type identity, so a base type
				// of the expected name counts even if it comes from a different load.
				if (thrownExceptionReflectedType.GetInheritance().Any(t => t.FullName == _exceptionType.FullName))
					return true;
			}

			return false;
		}

		public string Name => _exceptionType.FullName;

		public string NoExceptionMessage { get; private set; }
	}
}

/*
 * Reads an expected-exception attribute from a test method and decides whether a thrown exception
 * satisfies it. The static factory picks the first attribute, inherited ones included, whose type
 * full name equals the configured name, and returns null when none exists. The private constructor
 * copies the exception type, the derived-type flag and the no-exception message from the attribute
 * object. IsMatchForException then compares a thrown exception against that stored data.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestExpectedException
    {
        private readonly Type _exceptionType;
        private readonly bool _allowDerivedTypes;

        public static MSTestExpectedException IdentifyExpectedExceptionFromMethod(MSTestNames names, ReflectedMethod method)
        {
            var expectedExceptionAttribute = method.AttributesWithInheritance.FirstOrDefault(x => x.AttributeType.FullName == names.ExpectedException);

            if (expectedExceptionAttribute == null)
                return null;

            return new MSTestExpectedException(expectedExceptionAttribute);
        }

        private MSTestExpectedException(ReflectedAttribute attribute)
        {
            _exceptionType = (Type)attribute.GetPropertyValue("ExceptionType");
            var derivedTypes = attribute.GetPropertyValue("AllowDerivedTypes");
            // A missing AllowDerivedTypes value is treated as false, so only the exact type
            // matches.
            _allowDerivedTypes = derivedTypes != null && (bool)derivedTypes;
            NoExceptionMessage = (string)attribute.GetFieldValue("m_noExceptionMessage");
        }

        public bool IsMatchForException(Exception thrownException)
        {
            if (thrownException == null)
                return false;

            // An exact runtime type match succeeds before the more costly inheritance walk below
            // is attempted.
            if (_exceptionType == thrownException.GetType())
                return true;

            // Base types are compared by full name rather than by Type identity, so a same-named
            // type from a different assembly also counts as a match.
            if (_allowDerivedTypes
                && new ClrType(new ClrAssembly(ExecutionPlatform.GetAssembly(thrownException.GetType())), thrownException.GetType()).GetInheritance().Any(t => t.FullName == _exceptionType.FullName))
                return true;

            return false;
        }

        public string Name
        {
            get { return _exceptionType.FullName; }
        }

        public string NoExceptionMessage { get; private set; }
    }
}

/*
 * Reads the settings of MSTest's RetryAttribute from a test method and reruns the test with delays
 * until it succeeds. TryResolveFromMethod finds the attribute, and the constructor reads its
 * backoff type, delay and attempt count, rejecting any type other than the stock attribute and any
 * backoff value outside the two known ones. Retry waits before each attempt, doubles the wait
 * under exponential backoff and stops at the first success.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestRetryAttribute
    {
        private ClrAttribute _retryAttributeObject;
        private DelayBackoffType _backoffType;
        private int _millisecondsDelayBetweenRetries;
        private int _maxRetryAttempts;

        /// <summary>
        /// Looks only at attributes declared on the method itself. A subclass of the retry base
        /// still matches, but the constructor then throws for it instead of returning null.
        /// </summary>
        public static MSTestRetryAttribute TryResolveFromMethod(ReflectedMethod method, MSTestNames names)
        {
            var retryAttribute = method.AttributesWithoutInheritance.FirstOrDefault(a => a.IsOfTypeNameOrDescendedFromTypeName(names.RetryBase));
            if (retryAttribute == null)
                return null;

            return new MSTestRetryAttribute((ClrAttribute)retryAttribute);
        }

        public MSTestRetryAttribute(ClrAttribute retryAttributeObject)
        {
            _retryAttributeObject = retryAttributeObject;

            if (_retryAttributeObject.AttributeType.FullName != @"Microsoft.VisualStudio.TestTools.UnitTesting.RetryAttribute")
                throw new Exception("Custom MSTest retry attributes are not supported by NCrunch.  Please use Microsoft.VisualStudio.TestTools.UnitTesting.RetryAttribute or implement the retry logic in your own code");

            // The raw integer is mapped onto the private enum (0 Constant, 1 Exponential); the
            // range check below rejects any other value.
            _backoffType = (DelayBackoffType)(int)retryAttributeObject.GetPropertyValue("BackoffType");

            if (_backoffType > DelayBackoffType.Exponential || _backoffType < DelayBackoffType.Constant)
                throw new Exception("Unsupported Retry backoff type: " + _backoffType);

            _millisecondsDelayBetweenRetries = (int)retryAttributeObject.GetPropertyValue("MillisecondsDelayBetweenRetries");
            _maxRetryAttempts = (int)retryAttributeObject.GetPropertyValue("MaxRetryAttempts");
        }

        /// <summary>
        /// Example: a delay of 100 with exponential backoff and 3 attempts waits 100, 200, then 400
        /// ms before each attempt. runTestMethod returns true on success, and a zero attempt count
        /// runs nothing.
        /// </summary>
        public void Retry(Func<bool> runTestMethod)
        {
            var delay = _millisecondsDelayBetweenRetries;

            for (var i = 0; i < _maxRetryAttempts; i++)
            {
                Console.WriteLine("\r\n---------------- RETRY ATTEMPT #" + (i+1));
                Thread.Sleep(delay);
                if (_backoffType == DelayBackoffType.Exponential)
                    delay *= 2;

                var wasSuccessful = runTestMethod();
                if (wasSuccessful)
                    break;
            }
        }

        /// <summary>
        /// The constructor's range check depends on Constant being the lowest member and
        /// Exponential the highest.
        /// </summary>
        private enum DelayBackoffType
        {
            Constant,
            Exponential
        }
    }
}

/*
 * Reads an MSTest retry attribute off a test method and repeats a test run with delays.
 * TryResolveFromMethod finds the attribute or returns null. The constructor checks its exact type
 * and copies its backoff, delay and attempt count. Retry then calls the delegate until it returns
 * true or the attempts run out.
 */
using System;
using System.Linq;
using System.Threading;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;

namespace nCrunch.Module.MSTest.Integration
{
	public class MSTestRetryAttribute
	{
		public static MSTestRetryAttribute TryResolveFromMethod(ReflectedMethod method, MSTestNames names)
		{
			// Only attributes declared directly on the method count, and the first match of the
			// base type or a subclass is used.
			var retryAttribute = method.AttributesWithoutInheritance.FirstOrDefault(a =>
				a.IsOfTypeNameOrDescendedFromTypeName(names.RetryBase));

			if (retryAttribute == null)
				return null; // no retry

			return new MSTestRetryAttribute((ClrAttribute) retryAttribute);
		}

		enum DelayBackoffType
		{
			Constant = 0,
			Exponential = 1
		}

		private ClrAttribute _retryAttributeObject;
		private DelayBackoffType _backoffType;
		private int _millisecondsDelayBetweenRetries;
		private int _maxRetryAttempts;

		public MSTestRetryAttribute(ClrAttribute retryAttributeObject)
		{
			_retryAttributeObject = retryAttributeObject;
			// Subclasses pass the lookup but are rejected here.
			if (_retryAttributeObject.AttributeType.FullName != "Microsoft.VisualStudio.TestTools.UnitTesting.RetryAttribute")
			{
				throw new Exception("Custom MSTest retry attributes are not supported by NCrunch.  Please use Microsoft.VisualStudio.TestTools.UnitTesting.RetryAttribute or implement the retry logic in your own code");
			}
			_backoffType = (DelayBackoffType)retryAttributeObject.GetPropertyValue("BackoffType");
			// Casting an int to an enum does not validate it, so out-of-range values are checked
			// here.
			if (_backoffType > DelayBackoffType.Exponential || _backoffType < DelayBackoffType.Constant)
			{
				throw new Exception("Unsupported Retry backoff type: " + _backoffType);
			}

			_millisecondsDelayBetweenRetries = (int)retryAttributeObject.GetPropertyValue("MillisecondsDelayBetweenRetries");
			_maxRetryAttempts =  (int)retryAttributeObject.GetPropertyValue("MaxRetryAttempts");
		}

		public void Retry(Func<bool> runTestMethod)
		{
			var millisecondsDelayPerIteration = _millisecondsDelayBetweenRetries;
			for(var ix=0;ix<_maxRetryAttempts;ix++)
			{
				Console.WriteLine("\r\n---------------- RETRY ATTEMPT #" + (ix + 1));

				// The wait comes before every attempt; with exponential backoff and 100 ms, waits
				// go 100, 200, 400.
				Thread.Sleep(millisecondsDelayPerIteration);
				if (_backoffType == DelayBackoffType.Exponential)
				{
					millisecondsDelayPerIteration *= 2;
				}

				// Zero or negative MaxRetryAttempts means no attempts.
				if (runTestMethod())
				{
					// enough
					break;
				}
			}
		}
	}
}

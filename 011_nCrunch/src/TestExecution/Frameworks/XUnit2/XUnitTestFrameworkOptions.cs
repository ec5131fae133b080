/*
 * Option bag passed to xUnit for both discovery and execution; each instance starts with
 * parallelization disabled and synchronous message reporting on. GetValue returns the type's
 * default for an absent name and casts a stored value directly, so asking for the wrong type
 * throws.
 */
using Xunit.Abstractions;
namespace nCrunch.TestExecution.Frameworks.XUnit2
{
    using System.Collections.Generic;

    public class XUnitTestFrameworkOptions : ITestFrameworkDiscoveryOptions, ITestFrameworkExecutionOptions
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public XUnitTestFrameworkOptions()
        {
            this.properties.Add("xunit.execution.DisableParallelization", true);
            this.properties.Add("xunit.discovery.SynchronousMessageReporting", true);
            this.properties.Add("xunit.execution.SynchronousMessageReporting", true);
        }

        public TValue GetValue<TValue>(string name)
        {
            object v;
            if (properties.TryGetValue(name, out v))
                return (TValue)v;

            return default(TValue);
        }

        public void SetValue<TValue>(string name, TValue value)
        {
            // Overwrites any existing value, including the three defaults set in the constructor.
            properties[name] = value;
        }
    }
}

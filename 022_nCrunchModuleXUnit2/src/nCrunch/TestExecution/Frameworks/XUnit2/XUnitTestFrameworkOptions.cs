/*
 * A single options bag serves both discovery and execution. It starts with parallel execution
 * disabled and synchronous message reporting enabled for both phases.
 */
using System.Collections.Generic;
using Xunit.Abstractions;

namespace nCrunch.TestExecution.Frameworks.XUnit2;

public class XUnitTestFrameworkOptions : ITestFrameworkDiscoveryOptions, ITestFrameworkExecutionOptions
{
    private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

    public XUnitTestFrameworkOptions()
    {
        properties.Add("xunit.execution.DisableParallelization", true);
        properties.Add("xunit.discovery.SynchronousMessageReporting", true);
        properties.Add("xunit.execution.SynchronousMessageReporting", true);
    }

    public TValue GetValue<TValue>(string name)
    {
        // A missing name returns default(TValue); a stored value of another type throws at the
        // cast.
        if (properties.TryGetValue(name, out var result)) return (TValue)result;
        return default;
    }

    public void SetValue<TValue>(string name, TValue value)
    {
        this.properties[name] = value;
    }
}

/*
 * Wraps xUnit v3 types that are reached only through reflection, so runner objects can be built
 * and message properties read without compiling against the xUnit assemblies. Builder wrappers
 * create the underlying xUnit object through Xunit3Reflector and expose it as Instance, and that
 * object is fed into the next wrapper: a TestAssemblyConfiguration goes into
 * TestFrameworkOptions.ForDiscovery or ForExecution, and the resulting options go into the find or
 * run settings. Message wrappers take an object received from xUnit and copy selected properties
 * in their constructor, using PropertyInfo values resolved once in static fields against xUnit
 * interfaces. TypeToInterfaceMap caches, behind a lock, the full interface names of each runtime
 * type it is asked about.
 */
using nCrunch.Common.Containers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using System.Reflection;

namespace nCrunch.Module.XUnit3.ReflectionWrapper;

public class AssemblyMetadata
{
    /// <summary>
    /// The (int, string) signature is given explicitly, so only a constructor with exactly that
    /// parameter list is chosen.
    /// </summary>
    public AssemblyMetadata(int xunitVersion, string targetFramework) =>
        Instance = Xunit3Reflector.InvokeConstructor(Xunit3Assemblies.RunnerCommon, "Xunit.Runner.Common.AssemblyMetadata", new[] {typeof(int), typeof(string)}, new object[] {xunitVersion, targetFramework});

    public object Instance { get; }

    public override string ToString() => Instance.ToString();
}

public static class ExplicitOption
{
    /// <summary>
    /// Enum.ToObject boxes the integer as the reflected xUnit enum type, so the value can be
    /// assigned by reflection to a property declared with that type, such as
    /// TestAssemblyConfiguration.ExplicitOption.
    /// </summary>
    public static readonly object On = Enum.ToObject(Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ExplicitOption"), 1);
}

public class FrontControllerFindSettings
{
    public FrontControllerFindSettings(TestFrameworkOptions options) =>
        Instance = Xunit3Reflector.InvokeSoleConstructor(Xunit3Assemblies.RunnerUtility, "Xunit.FrontControllerFindSettings", options.Instance, null);

    public object Instance { get; }
}

public class FrontControllerRunSettings
{
    public FrontControllerRunSettings(TestFrameworkOptions options, IReadOnlyCollection<string> serializedTestCases)
    {
        // A public method named WithSerializedTestCases is preferred and invoked as a static
        // factory with the options and test cases; only when the type has no such method is the
        // sole constructor called with the same two arguments.
        var method = Xunit3Reflector.ResolveType(Xunit3Assemblies.RunnerUtility, "Xunit.FrontControllerRunSettings")
            .GetMethod("WithSerializedTestCases");
        if (method != null)
            Instance = method.Invoke(null, new[] { options.Instance, serializedTestCases });
        else
            Instance = Xunit3Reflector.InvokeSoleConstructor(Xunit3Assemblies.RunnerUtility, "Xunit.FrontControllerRunSettings", options.Instance, serializedTestCases);
    }

    public object Instance { get; }
}

public class InProcessTestProcessLauncher
{
    public InProcessTestProcessLauncher(object value) => Value = value;
    public object Value { get; }

    public static InProcessTestProcessLauncher Instance
    {
        get
        {
            const string typeName = "Xunit.v3.InProcessTestProcessLauncher";

            // The static Instance property is looked up again on every access, and each access
            // returns a new wrapper around the value it yields.
            var property = Xunit3Reflector.ResolveType(Xunit3Assemblies.RunnerUtility, typeName)
                .GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            if (property == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(Xunit3Assemblies.RunnerUtility, $"Failed to resolve property: {typeName}.Instance");

            return new InProcessTestProcessLauncher(property.GetValue(null));
        }
    }
}

public class TestCaseDiscovered
{
    /// <summary>
    /// Every value is read once, here, so the wrapper is a snapshot of the message. Explicit is
    /// unboxed to bool, while the metadata tokens are read as int? and may be null. Serialization
    /// comes from ITestCaseDiscovered; all other values come from ITestCaseMetadata.
    /// </summary>
    public TestCaseDiscovered(object instance)
    {
        Instance = instance;
        TestClassName = (string)_testClassNameProperty.GetValue(instance);
        TestMethodName = (string)_testMethodNameProperty.GetValue(instance);
        TestCaseDisplayName = (string)_testCaseDisplayNameProperty.GetValue(instance);
        SkipReason = (string)_skipReasonProperty.GetValue(instance);
        TestClassMetadataToken = (int?)_testClassMetadataTokenProperty.GetValue(instance);
        TestMethodMetadataToken = (int?)_testMethodMetadataTokenProperty.GetValue(instance);
        Serialization = (string)_serializationProperty.GetValue(instance);
        Explicit = (bool)_explicitProperty.GetValue(instance);
        Traits = (Dictionary<string, IReadOnlyCollection<string>>)_traitsProperty.GetValue(instance);
        UniqueID = (string)_uniqueIdProperty.GetValue(instance);
    }

    public object Instance { get; }
    /// <summary>
    /// Static initialisers run in textual order, so Type and MetadataType must stay above the
    /// PropertyInfo fields that resolve against them; moved below, those fields would be resolved
    /// with a null type.
    /// </summary>
    public static Type Type = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestCaseDiscovered");
    public static Type MetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestCaseMetadata");

    public string TestClassName { get; }
    public string TestMethodName { get; }
    public string TestCaseDisplayName { get; }
    public string SkipReason { get; }
    public string Serialization { get; }
    public string UniqueID { get; }
    public bool Explicit { get; }
    public int? TestClassMetadataToken { get; }
    public int? TestMethodMetadataToken { get; }
    public Dictionary<string, IReadOnlyCollection<string>> Traits { get; }
    static PropertyInfo _testClassNameProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(TestClassName));
    static PropertyInfo _testMethodNameProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(TestMethodName));
    static PropertyInfo _testCaseDisplayNameProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(TestCaseDisplayName));
    static PropertyInfo _skipReasonProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(SkipReason));
    static PropertyInfo _testClassMetadataTokenProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(TestClassMetadataToken));
    static PropertyInfo _testMethodMetadataTokenProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(TestMethodMetadataToken));
    static PropertyInfo _explicitProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(Explicit));
    static PropertyInfo _traitsProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(Traits));
    static PropertyInfo _uniqueIdProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(UniqueID));
    static PropertyInfo _serializationProperty = Xunit3Reflector.ResolveProperty(Type, nameof(Serialization));
}

public class DiscoveryComplete
{
    /// <summary>
    /// Only the interface's full name is kept here; no Type is resolved for it.
    /// </summary>
    public static string TypeName = "Xunit.Sdk.IDiscoveryComplete";
}

public class TestResultMessage
{
    /// <summary>
    /// The raw message is kept only so ToString can delegate to it.
    /// </summary>
    object _instance;
    public TestResultMessage(object instance)
    {
        _instance = instance;
        Output = (string)_outputProperty.GetValue(instance);
    }
    public string Output { get; }
    public override string ToString() => _instance.ToString();
    public static Type ExecutionMetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.IExecutionMetadata");
    /// <summary>
    /// Declared after ExecutionMetadataType, which static initialisation order requires.
    /// </summary>
    static PropertyInfo _outputProperty = Xunit3Reflector.ResolveProperty(ExecutionMetadataType, nameof(Output));
}

public class ErrorMetadata
{
    object _instance;
    public ErrorMetadata(object instance)
    {
        _instance = instance;
        ExceptionTypes = (string[])_exceptionTypesProperty.GetValue(instance);
        StackTraces = (string[])_stackTracesProperty.GetValue(instance);
        Messages = (string[])_messagesProperty.GetValue(instance);
    }
    public string[] ExceptionTypes { get; }
    public string[] StackTraces { get; }
    public string[] Messages { get; }
    public override string ToString() => _instance.ToString();
    public static Type ErrorMetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.IErrorMetadata");
    static PropertyInfo _stackTracesProperty = Xunit3Reflector.ResolveProperty(ErrorMetadataType, nameof(StackTraces));
    static PropertyInfo _exceptionTypesProperty = Xunit3Reflector.ResolveProperty(ErrorMetadataType, nameof(ExceptionTypes));
    static PropertyInfo _messagesProperty = Xunit3Reflector.ResolveProperty(ErrorMetadataType, nameof(Messages));
}

/// <summary>
/// Combines the values that ErrorMetadata reads from IErrorMetadata with Output from
/// IExecutionMetadata, resolving each property on the interface that declares it.
/// </summary>
public class TestFailure
{
    object _instance;
    public TestFailure(object instance)
    {
        _instance = instance;
        ExceptionTypes = (string[])_exceptionTypesProperty.GetValue(instance);
        StackTraces = (string[])_stackTracesProperty.GetValue(instance);
        Messages = (string[])_messagesProperty.GetValue(instance);
        Output = (string)_outputProperty.GetValue(instance);
    }
    public string[] ExceptionTypes { get; }
    public string[] StackTraces { get; }
    public string[] Messages { get; }
    public string Output { get; }
    public override string ToString() => _instance.ToString();
    public static Type ErrorMetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.IErrorMetadata");
    public static Type ExecutionMetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.IExecutionMetadata");
    static PropertyInfo _stackTracesProperty = Xunit3Reflector.ResolveProperty(ErrorMetadataType, nameof(StackTraces));
    static PropertyInfo _exceptionTypesProperty = Xunit3Reflector.ResolveProperty(ErrorMetadataType, nameof(ExceptionTypes));
    static PropertyInfo _messagesProperty = Xunit3Reflector.ResolveProperty(ErrorMetadataType, nameof(Messages));
    static PropertyInfo _outputProperty = Xunit3Reflector.ResolveProperty(ExecutionMetadataType, nameof(Output));
}

public class TestSkipped
{
    object _instance;
    public TestSkipped(object instance)
    {
        _instance = instance;
        Reason = (string)_ReasonProperty.GetValue(instance);
    }
    public string Reason { get; }
    public override string ToString() => _instance.ToString();
    public static Type TestSkippedType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestSkipped");
    static PropertyInfo _ReasonProperty = Xunit3Reflector.ResolveProperty(TestSkippedType, nameof(Reason));
}

public class TestClassStarting
{
    object _instance;
    public TestClassStarting(object instance)
    {
        _instance = instance;
        // The class name comes from ITestClassMetadata, while the unique ID comes from
        // ITestClassMessage.
        TestClassName = (string)_testClassNameProperty.GetValue(instance);
        TestClassUniqueID = (string)_testClassUniqueIDProperty.GetValue(instance);
    }
    public string TestClassName { get; }
    public string TestClassUniqueID { get; }
    public override string ToString() => _instance.ToString();
    public static Type Type = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestClassMessage");
    public static Type MetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestClassMetadata");
    static PropertyInfo _testClassNameProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(TestClassName));
    static PropertyInfo _testClassUniqueIDProperty = Xunit3Reflector.ResolveProperty(Type, nameof(TestClassUniqueID));
}

public class TestClassMessage
{
    object _instance;
    public TestClassMessage(object instance)
    {
        _instance = instance;
        TestClassUniqueID = (string)_testClassUniqueIDProperty.GetValue(instance);
    }
    public string TestClassUniqueID { get; }
    public override string ToString() => _instance.ToString();
    public static Type Type = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestClassMessage");
    static PropertyInfo _testClassUniqueIDProperty = Xunit3Reflector.ResolveProperty(Type, nameof(TestClassUniqueID));
}

public class TestStarting
{
    object _instance;
    public TestStarting(object instance)
    {
        _instance = instance;
        UniqueID = (string)_uniqueIDProperty.GetValue(instance);
        TestDisplayName = (string)_testDisplayNameProperty.GetValue(instance);
    }
    public string UniqueID { get; }
    public string TestDisplayName { get; }
    public override string ToString() => _instance.ToString();
    public static Type MetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestMetadata");
    static PropertyInfo _uniqueIDProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(UniqueID));
    static PropertyInfo _testDisplayNameProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(TestDisplayName));
}

public class TestCaseStarting
{
    object _instance;
    public TestCaseStarting(object instance)
    {
        _instance = instance;
        UniqueID = (string)_uniqueIDProperty.GetValue(instance);
        TestCaseDisplayName = (string)_testDisplayNameProperty.GetValue(instance);
    }
    public string UniqueID { get; }
    public string TestCaseDisplayName { get; }
    public override string ToString() => _instance.ToString();
    public static Type MetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestCaseMetadata");
    static PropertyInfo _uniqueIDProperty = Xunit3Reflector.ResolveProperty(MetadataType, nameof(UniqueID));
    static PropertyInfo _testDisplayNameProperty = Xunit3Reflector.ResolveProperty(MetadataType, "TestCaseDisplayName");
}

public class TestCaseFinished
{
    object _instance;
    public TestCaseFinished(object instance)
    {
        _instance = instance;
        TestCaseUniqueID = (string)_testCaseUniqueIDProperty.GetValue(instance);
    }
    public string TestCaseUniqueID { get; }
    public override string ToString() => _instance.ToString();
    public static Type MetadataType = Xunit3Reflector.ResolveType(Xunit3Assemblies.Common, "Xunit.Sdk.ITestCaseMessage");
    /// <summary>
    /// The unique ID is read from ITestCaseMessage, the type this class keeps in MetadataType.
    /// </summary>
    static PropertyInfo _testCaseUniqueIDProperty = Xunit3Reflector.ResolveProperty(MetadataType, "TestCaseUniqueID");
}

public class TestAssemblyConfiguration
{
    const string _typeName = "Xunit.Runner.Common.TestAssemblyConfiguration";

    /// <summary>
    /// Builds the xUnit configuration object whose properties the members below read and write by
    /// reflection.
    /// </summary>
    public TestAssemblyConfiguration() =>
        Instance = Xunit3Reflector.InvokeConstructor(Xunit3Assemblies.RunnerCommon, _typeName, null);

    public object Instance { get; }

    public bool? SynchronousMessageReporting
    {
        // Unlike the message wrappers, every get and set resolves the PropertyInfo again rather
        // than caching it.
        get => (bool?)Xunit3Reflector.ResolveProperty(Xunit3Assemblies.RunnerCommon, _typeName, nameof(SynchronousMessageReporting)).GetValue(Instance);
        set => Xunit3Reflector.ResolveProperty(Xunit3Assemblies.RunnerCommon, _typeName, nameof(SynchronousMessageReporting)).SetValue(Instance, value);
    }

    public bool? ParallelizeTestCollections
    {
        get => (bool?)Xunit3Reflector.ResolveProperty(Xunit3Assemblies.RunnerCommon, _typeName, nameof(ParallelizeTestCollections)).GetValue(Instance);
        set => Xunit3Reflector.ResolveProperty(Xunit3Assemblies.RunnerCommon, _typeName, nameof(ParallelizeTestCollections)).SetValue(Instance, value);
    }

    public bool? PreEnumerateTheories
    {
        get => (bool?)Xunit3Reflector.ResolveProperty(Xunit3Assemblies.RunnerCommon, _typeName, nameof(PreEnumerateTheories)).GetValue(Instance);
        set => Xunit3Reflector.ResolveProperty(Xunit3Assemblies.RunnerCommon, _typeName, nameof(PreEnumerateTheories)).SetValue(Instance, value);
    }

    /// <summary>
    /// Typed as object because the value is an instance of the reflected xUnit enum, such as
    /// ExplicitOption.On.
    /// </summary>
    public object ExplicitOption
    {
        get => Xunit3Reflector.ResolveProperty(Xunit3Assemblies.RunnerCommon, _typeName, nameof(ExplicitOption)).GetValue(Instance);
        set => Xunit3Reflector.ResolveProperty(Xunit3Assemblies.RunnerCommon, _typeName, nameof(ExplicitOption)).SetValue(Instance, value);
    }
}

public class TestFrameworkOptions
{
    /// <summary>
    /// Private, so instances come only from ForDiscovery or ForExecution.
    /// </summary>
    TestFrameworkOptions(object instance) => Instance = instance;

    public object Instance { get; }

    /// <summary>
    /// Invokes xUnit's static ForDiscovery factory with the wrapped configuration; ForExecution
    /// below does the same for execution.
    /// </summary>
    public static TestFrameworkOptions ForDiscovery(TestAssemblyConfiguration configuration) =>
        new(Xunit3Reflector.ResolveMethod(Xunit3Assemblies.RunnerCommon, "Xunit.Runner.Common.TestFrameworkOptions", "ForDiscovery")
            .Invoke(null, new[] { configuration.Instance }));

    public static TestFrameworkOptions ForExecution(TestAssemblyConfiguration configuration) =>
        new(Xunit3Reflector.ResolveMethod(Xunit3Assemblies.RunnerCommon, "Xunit.Runner.Common.TestFrameworkOptions", "ForExecution")
            .Invoke(null, new[] { configuration.Instance }));
}

public static class TypeToInterfaceMap
{
    /// <summary>
    /// Shared by all callers, so every read and write happens under a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<Type, HashSet<string>> _interfacesByType = new();

    public static bool CheckTypeImplementsInterface(Type type, string interfaceTypeName)
    {
        lock (_interfacesByType)
        {
            // The first call for a type records the full names of all interfaces it implements,
            // inherited ones included; later calls for that type only look the name up. For
            // example, asking whether a message type implements "Xunit.Sdk.IDiscoveryComplete"
            // builds its set once, and the unqualified name "IDiscoveryComplete" never matches.
            if (!_interfacesByType.TryGetValue(type, out var remap))
            {
                remap = new HashSet<string>();
                foreach (var i in type.GetInterfaces())
                    remap.Add(i.FullName);

                _interfacesByType[type] = remap;
            }

            return remap.Contains(interfaceTypeName);
        }
    }
}

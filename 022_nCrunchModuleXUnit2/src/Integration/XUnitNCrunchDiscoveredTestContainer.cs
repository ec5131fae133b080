/*
 * Converts each xUnit test case reported during discovery into an NCrunch FrameworkTest and
 * collects the results in arrival order. For each case it resolves the real reflected method and
 * builds a class and method signature from type and parameter names. It also marks the fixture
 * atomic when its type carries a TestCaseOrdererAttribute, maps traits to categories, and trims
 * the class prefix from the display name. The method accessor found on the first call is cached in
 * a field and reused for later cases.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration;

public class XUnitNCrunchDiscoveredTestContainer : IXUnitDiscoveredTestContainer
{
    private System.Reflection.Assembly _assembly;
    private DiscoveredTestAssembly _testAssembly;
    private ClrAssembly _wrappedAssembly;
    private PropertyInfo _methodInfoAccessor;

    public XUnitNCrunchDiscoveredTestContainer(ClrAssembly assembly)
    {
        DiscoveredTests = new List<FrameworkTest>();

        _wrappedAssembly = assembly;
        _assembly = assembly.UnderlyingAssembly;
        _testAssembly = new DiscoveredTestAssembly(assembly);
    }

    public IList<FrameworkTest> DiscoveredTests { get; private set; }

    public void StoreDiscoveredTest(ITestCase testCase, TestName testName)
    {
        var method = testCase.TestMethod.Method;
        var type = testCase.TestMethod.TestClass.Class;

        var physicalMethodBase = resolvePhysicalMethod(testCase.TestMethod);
        var physicalMethod = new ClrMethod(_wrappedAssembly, physicalMethodBase);

        // The signature uses short parameter type names. The atomic check compares attributes by
        // full type name string, so no compile-time reference to that attribute type is needed.
        var test = new FrameworkTest
        {
            ClassMethod = ClassMethodSignature.CreateForMethod(type.Name, method.Name,  method.GetParameters().Select(p => p.ParameterType.Name).ToArray()),
            FixtureIsAtomic = ExecutionPlatform.GetCustomAttributes(_assembly.GetType(type.Name)).Any(a => a.GetType().FullName == "Xunit.TestCaseOrdererAttribute"),
            TestFrameworkName = "XUnit",
            TestName = testName,
            Categories = convertTraitsToCategories(testCase.Traits),
            ApplicableMember = new DiscoveredTestMember(physicalMethod, physicalMethod.GetTransientIdentifier(), _wrappedAssembly.GetTypeByFullName(type.Name), _testAssembly)
        };

        deriveDisplayName(test, testCase.DisplayName);

        DiscoveredTests.Add(test);
    }

    private System.Reflection.MethodBase resolvePhysicalMethod(ITestMethod xunitTestMethod)
    {
        // If the IMethodInfo type is Xunit's own interface, there should be a property on it to extract it directly
        if (_methodInfoAccessor == null)
        {
            _methodInfoAccessor = xunitTestMethod.Method.GetType().GetProperty("MethodInfo");
        }

        if (_methodInfoAccessor != null)
            return (System.Reflection.MethodBase)_methodInfoAccessor.GetValue(xunitTestMethod.Method, null);

        var xunitReflectedType = _assembly.GetType(xunitTestMethod.TestClass.Class.Name);
        var xunitParameterTypeNames = xunitTestMethod.Method.GetParameters().Select(p => p.ParameterType.Name).ToArray();

        foreach (var method in xunitReflectedType.GetMethods())
        {
            if (method.Name != xunitTestMethod.Method.Name)
                continue;

            var parameters = method.GetParameters();

            if (parameters.Length != xunitParameterTypeNames.Length)
                continue;

            var parameterTypesMatch = true;

            for (var index = 0; index < parameters.Length; index++)
            {
                if (parameters[index].ParameterType.FullName != xunitParameterTypeNames[index])
                    parameterTypesMatch = false;
            }

            if (!parameterTypesMatch)
                continue;

            return method;
        }

        // When no overload matches on parameters, the first public method with the same name is
        // used; First throws if there is none.
        return xunitReflectedType.GetMethods().First(m => m.Name == xunitTestMethod.Method.Name);
    }

    /// <summary>
    /// Example: class N.C reported as "N.C.Test(x: 1)" becomes "Test(x: 1)"; a name without the
    /// "N.C." prefix is kept unchanged.
    /// </summary>
    private void deriveDisplayName(FrameworkTest test, string reportedDisplayName)
    {
        if (reportedDisplayName.StartsWith(test.ClassMethod.ClassNameWithNamespace + "."))
            reportedDisplayName = reportedDisplayName.Substring(test.ClassMethod.ClassNameWithNamespace.Length + 1);

        test.ShortDisplayName = reportedDisplayName;
    }

    /// <summary>
    /// Values of a Category trait, matched in any case, become plain categories; other traits
    /// become key=value. Example: {Category:[Fast], Area:[Ui]} gives [Fast, Area=Ui].
    /// </summary>
    private string[] convertTraitsToCategories(Dictionary<string, List<string>> traits)
    {
        var resultList = new List<string>();

        foreach (var traitKey in traits.Keys)
        {
            foreach (var value in traits[traitKey])
            {
                if (traitKey.CompareCaseInsensitive("Category"))
                    resultList.Add(value);
                else
                    resultList.Add(traitKey + "=" + value);
            }
        }

        return resultList.ToArray();
    }
}

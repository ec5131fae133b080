/*
 * Wraps MSpec runtime types, loaded from the framework assembly, in small classes that reach them
 * only by name through reflection. ReflectedMSpecType holds the wrapped object and its type and
 * performs every method and property lookup. Its subclasses either wrap an existing object or
 * create one from a type name. ReflectedAssemblyExplorer finds contexts, ReflectedAssemblyRunner
 * runs them with a listener and default run options, and the remaining wrappers expose results and
 * names. MSpecTestNameRepository maps MSpec names back to the TestName values of the tests that
 * were asked to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSpec.Integration
{
    /// <summary>
    /// One map is keyed by each pending test's full test name and holds its TestName. The other is
    /// keyed by the fixture name with parameters and holds the fixture's TestName; both are read
    /// through TryGet.
    /// </summary>
    public class MSpecTestNameRepository
    {
        private Dictionary<string, TestName> _testNames;
        private Dictionary<string, TestName> _fixtureNames;

        public MSpecTestNameRepository(IList<PendingTest> testsToRun)
        {
            _testNames = testsToRun.ToDictionaryDiscardingDuplicates(t => t.TestName.FullTestName, t => t.TestName);
            _fixtureNames = testsToRun.ToDictionaryDiscardingDuplicates(t => t.TestName.FixtureNameWithParameters, t => t.TestName.TestFixtureName);
        }

        public TestName GetTestNameForTest(string mspecTestName)
        {
            return _testNames.TryGet(mspecTestName);
        }

        public TestName GetTestNameForFixture(string mspecFixtureName)
        {
            return _fixtureNames.TryGet(mspecFixtureName);
        }
    }

    internal class ReflectedAssemblyExplorer : ReflectedMSpecType
    {
        private readonly bool _findContextsMethodRequiresRunOptions;

        public ReflectedAssemblyExplorer() : base("Machine.Specifications.Explorers.AssemblyExplorer")
        {
            // Probes for FindContexts(Type) without throwing when it is missing. If the framework
            // lacks that overload, every call uses the two-argument form that also takes
            // RunOptions.
            _findContextsMethodRequiresRunOptions = getMethodUsingReflection(_type, "FindContexts", new[] { typeof(Type) }, false) == null;
        }

        public ReflectedContext FindContexts(Type type)
        {
            if (_findContextsMethodRequiresRunOptions)
            {
                // RunOptions is looked up in the same assembly as the explorer type, and null is
                // passed as its value.
                var runOptionsType = ExecutionPlatform.GetAssembly(_type).GetType("Machine.Specifications.Runner.RunOptions");
                return new ReflectedContext(invokeMethod("FindContexts", new[] { typeof(Type), runOptionsType }, type, null));
            }

            return new ReflectedContext(invokeMethod("FindContexts", new[] { typeof(Type) }, type));
        }

        public object FindAssemblyWideContextCleanupsIn(System.Reflection.Assembly assembly)
        {
            return invokeMethod("FindAssemblyWideContextCleanupsIn", new[] { typeof(System.Reflection.Assembly) }, assembly);
        }

        public object FindSpecificationSupplementsIn(System.Reflection.Assembly assembly)
        {
            return invokeMethod("FindSpecificationSupplementsIn", new[] { typeof(System.Reflection.Assembly) }, assembly);
        }
    }

    internal class ReflectedAssemblyRunner : ReflectedMSpecType
    {
        /// <summary>
        /// Constructs AssemblyRunner from the listener's wrapped object and RunOptions.Default,
        /// which is read from the static RunOptions wrapper.
        /// </summary>
        public ReflectedAssemblyRunner(InterceptingListener listener, ReflectedRunOptions runOptions) 
                : base("Machine.Specifications.Runner.Impl.AssemblyRunner", false, new[]{listener.Target, runOptions.Default})
        {
        }

        /// <summary>
        /// invokeMethod without parameter types takes the first public method named Run, whatever
        /// its parameters, so the arguments must fit that method.
        /// </summary>
        public void Run(System.Reflection.Assembly assembly, object typedContexts)
        {
            invokeMethod("Run", assembly, typedContexts);
        }
    }

    public class ReflectedContext : ReflectedMSpecType
    {
        public ReflectedContext(object target) : base(target)
        {
        }

        public string FullName
        {
            get
            {
                return (string)getPropertyValue("FullName");
            }
        }

        public int SpecificationCount
        {
            // Counts by enumerating the Specifications sequence each time the property is read.
            get { return ((System.Collections.IEnumerable) getPropertyValue("Specifications")).Cast<object>().Count(); }
        }

        /// <summary>
        /// Null when the framework assembly lacks the type, because Assembly.GetType(string)
        /// returns null instead of throwing.
        /// </summary>
        public static Type ContextType
        {
            get { return FrameworkAssembly.Assembly.GetType("Machine.Specifications.Model.Context"); }
        }
    }

    class ReflectedContextInfo : ReflectedMSpecType
    {
        public ReflectedContextInfo(object target) : base(target)
        {
        }

        public string Name
        {
            get { return (string)getPropertyValue("Name"); }
        }

        public string TypeName
        {
            get { return (string)getPropertyValue("TypeName"); }
        }
    }

    class ReflectedExceptionResult : ReflectedMSpecType
    {
        public ReflectedExceptionResult(object target) : base(target)
        {
        }

        public string Message
        {
            get { return (string)getPropertyValue("Message"); }
        }
        
        public override string ToString()
        {
            // A null target yields null. Otherwise the wrapped object's public parameterless
            // ToString is found by name and invoked.
            return TargetIsNull ? null : (string)invokeMethod("ToString", new Type[0], new object[0]);
        }
    }

    public class ReflectedMSpecType
    {
        private readonly object _target;
        protected readonly Type _type;

        /// <summary>
        /// Wraps an existing object. With a null target, _type also stays null, so any member
        /// lookup needs a non-null target.
        /// </summary>
        public ReflectedMSpecType(object target)
        {
            _target = target;

            if (target != null)
                _type = target.GetType();
        }

        /// <summary>
        /// Looks the type up by name in the framework assembly and throws if it is absent. A static
        /// wrapper keeps _target null, so later reads and calls hit static members. Otherwise the
        /// type must have exactly one public instance constructor, or Single throws, and that
        /// constructor is invoked with constructorArguments.
        /// </summary>
        public ReflectedMSpecType(string typeName, bool isStatic = false, object[] constructorArguments = null)
        {
            _type = FrameworkAssembly.Assembly.GetType(typeName, false);

            if (_type == null)
                throw new Exception(String.Format("Unable to find framework type '{0}'.  The most likely cause for this is that you are using a version of a test framework that NCrunch has not been designed to handle.", typeName));

            if (!isStatic)
            {
                var constructor = _type.GetConstructors(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Single();
                try
                {
                    _target = constructor.Invoke(constructorArguments);
                }
                catch
                {
                    throw;
                }
            }
        }

        protected System.Reflection.MethodInfo getMethodUsingReflection(string methodName)
        {
            return getMethodUsingReflection(_type, methodName, null);
        }

        protected System.Reflection.MethodInfo getMethodUsingReflection(string methodName, Type[] typeNames)
        {
            return getMethodUsingReflection(_type, methodName, typeNames, true);
        }

        /// <summary>
        /// With typeNames null, the first public method with that name is returned. Otherwise a
        /// method matches when its parameter count and each parameter type's FullName equal the
        /// requested ones, comparing names rather than Type objects. When nothing matches, it
        /// throws, or returns null if failOnMissing is false.
        /// </summary>
        protected System.Reflection.MethodInfo getMethodUsingReflection(Type targetType, string methodName, Type[] typeNames, bool failOnMissing = true)
        {
            var methodsWithName = targetType.GetMethods().Where(x => x.Name == methodName);
            foreach (var method in methodsWithName)
            {
                if (typeNames == null)
                    return method;

                var parameterInfos = method.GetParameters();

                if (parameterInfos.Length == typeNames.Length)
                {
                    var match = true;
                    for (var i = 0; i < typeNames.Length; i++)
                        if (parameterInfos[i].ParameterType.FullName != typeNames[i].FullName)
                        {
                            match = false;
                            break;
                        }

                    if (match)
                        return method;
                }
            }

            if (failOnMissing)
                throw new Exception(String.Format("Unable to find framework method '{0}'.  The most likely cause for this is that you are using a version of a test framework that NCrunch has not been designed to handle.", methodName));

            return null;
        }

        protected System.Reflection.PropertyInfo getPropertyUsingReflection(string propertyName)
        {
            // Only public properties are found, and a missing one throws.
            var result =_type.GetProperty(propertyName);

            if (result != null)
                return result;
            throw new Exception(String.Format("Unable to find framework property '{0}'.  The most likely cause for this is that you are using a version of a test framework that NCrunch has not been designed to handle.", propertyName));
        }

        protected object getPropertyValue(string propertyName)
        {
            // With a null _target, as in a static wrapper, this reads a static property.
            return getPropertyUsingReflection(propertyName).GetValue(_target, null);
        }

        protected object invokeMethod(string methodName, params object[] methodParams)
        {
            return getMethodUsingReflection(methodName).Invoke(_target, methodParams);
        }

        protected object invokeMethod(string methodName, Type[] paramTypes, params object[] methodParams)
        {
            return getMethodUsingReflection(methodName, paramTypes).Invoke(_target, methodParams);
        }

        public bool TargetIsNull
        {
            get { return _target == null; }
        }

        public Type Type
        {
            get { return _type; }
        }

        public object Target
        {
            get { return _target; }
        }
    }

    class ReflectedResult : ReflectedMSpecType
    {
        public ReflectedResult(object target) : base(target)
        {
        }

        public bool Ignored
        {
            get
            {
                // The status is compared by its string form, and both Ignored and NotImplemented
                // count as ignored.
                var status = getPropertyValue("Status").ToString();
                return status =="Ignored" || status =="NotImplemented";
            }
        }

        public bool Passed
        {
            get { return (bool)getPropertyValue("Passed"); }
        }
        public ReflectedExceptionResult Exception
        {
            // The value is wrapped even when it is null, so callers check TargetIsNull on the
            // result.
            get { return new ReflectedExceptionResult(getPropertyValue("Exception")); }
        }
    }

    class ReflectedRunOptions : ReflectedMSpecType
    {
        /// <summary>
        /// Static wrapper: no RunOptions instance is created, and Default is read as a static
        /// property.
        /// </summary>
        public ReflectedRunOptions() : base("Machine.Specifications.Runner.RunOptions", true)
        {
        }

        public object Default
        {
            get { return getPropertyValue("Default"); }
        }
    }
    
    class ReflectedSpecificationInfo : ReflectedMSpecType
    {
        private string _containingType;

        public ReflectedSpecificationInfo(object target) : base(target)
        {
        }

        public string Name
        {
            get { return (string)getPropertyValue("Name"); }
        }

        public string ContainingType
        {
            get 
            {
                // Read once and cached in _containingType. A name containing a backtick, which
                // marks a generic type, is rewritten into simplified generic form before it is
                // cached.
                if (_containingType == null)
                {
                    _containingType = (string)getPropertyValue("ContainingType");
                    if (_containingType.Contains("`"))
                        _containingType = nCrunch.TestExecution.Reflection.SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName(_containingType);
                }

                return _containingType;
            }
        }
    }
}

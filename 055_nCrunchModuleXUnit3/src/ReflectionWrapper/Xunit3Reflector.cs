/*
 * Resolves xUnit v3 types, methods, properties and constructors by name through reflection. Any
 * failed lookup becomes a version-incompatibility exception naming both assembly versions. The
 * wrapper classes call it with type-name strings against the loaded runner assemblies.
 */
using System;
using System.Linq;
using System.Reflection;

namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public static class Xunit3Reflector
    {
        public static Type ResolveType(Assembly xunit3Assembly, string typeName)
        {
            // Assembly.GetType returns null for an unknown name, and that null is turned into the
            // incompatibility exception. typeName must be the namespace-qualified name.
            var result = xunit3Assembly.GetType(typeName); 
            if (result == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve type: " + typeName);
            return result;
        }

        public static MethodInfo ResolveMethod(Assembly xunit3Assembly, string typeName, string methodName)
        {
            // Matches a public method by name alone. If several public overloads share that name,
            // reflection throws AmbiguousMatchException instead of returning null.
            var result = ResolveType(xunit3Assembly, typeName).GetMethod(methodName);
            if (result == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve method: " + typeName + "::" + methodName);
            return result;
        }

        public static PropertyInfo ResolveProperty(Assembly xunit3Assembly, string typeName, string propertyName)
        {
            // Only public instance properties are considered, so a static property is reported as
            // missing.
            var result = ResolveType(xunit3Assembly, typeName).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (result == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve property: " + typeName + "::" + propertyName);
            return result;
        }

        public static PropertyInfo ResolveProperty(Type type, string propertyName)
        {
            // Performs the same lookup on an already resolved type, and the error names that
            // type's own assembly.
            var result = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (result == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(type.GetTypeInfo().Assembly, "Failed to resolve property: " + type.FullName + "::" + propertyName);
            return result;
        }

        public static object InvokeConstructor(Assembly xunit3Assembly, string typeName, Type[] typeHints, params object[] args)
        {
            var type = ResolveType(xunit3Assembly, typeName);

            // With no hints, the runtime type of each argument selects the constructor, so every
            // argument must be non-null. With no arguments the array is empty and the
            // parameterless constructor is chosen, as XunitProject relies on.
            var argTypes = typeHints ?? args.Select(a => a.GetType()).ToArray();

            var constructor = type.GetConstructor(argTypes);

            if (constructor == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve constructor for " + typeName);

            return constructor!.Invoke(args);
        }

        public static object InvokeSoleConstructor(Assembly xunit3Assembly, string typeName, params object[] args)
        {
            var type = ResolveType(xunit3Assembly, typeName);

            // Takes whichever public constructor reflection lists first, so it suits types that
            // declare only one. The args are passed to it by position.
            var constructor = type.GetConstructors().First();

            if (constructor == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve constructor for " + typeName);

            return constructor!.Invoke(args);
        }
    }
}

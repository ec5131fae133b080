/*
 * Looks up types, methods, properties and constructors in loaded xunit v3 assemblies by name. Each
 * failed lookup becomes a Xunit3IntegrationException naming both assembly versions. Nothing is
 * cached, so every call repeats the lookup, and the Invoke helpers also construct the object.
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
            // Passing false makes GetType return null instead of throwing, so the version-mismatch
            // exception below can be raised instead.
            var type = xunit3Assembly.GetType(typeName, false);

            if (type == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve type: " + typeName);

            return type;
        }

        public static MethodInfo ResolveMethod(Assembly xunit3Assembly, string typeName, string methodName)
        {
            var type = ResolveType(xunit3Assembly, typeName);
            // GetMethod by name alone finds only public methods and throws AmbiguousMatchException
            // when several overloads share the name.
            var method = type.GetMethod(methodName);

            if (method == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve method: " + typeName + "::" + methodName);

            return method;
        }

        public static PropertyInfo ResolveProperty(Assembly xunit3Assembly, string typeName, string propertyName)
        {
            var type = ResolveType(xunit3Assembly, typeName);
            // Only public instance properties are found; static or non-public ones count as
            // missing.
            var property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

            if (property == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve property: " + typeName + "::" + propertyName);

            return property;
        }

        /// <summary>
        /// Same lookup as above for an already resolved type, naming the type's own assembly in the
        /// error.
        /// </summary>
        public static PropertyInfo ResolveProperty(Type type, string propertyName)
        {
            var property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

            if (property == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(type.GetTypeInfo().Assembly, "Failed to resolve property: " + type.FullName + "::" + propertyName);

            return property;
        }

        public static object InvokeConstructor(Assembly xunit3Assembly, string typeName, Type[] typeHints, params object[] args)
        {
            var type = ResolveType(xunit3Assembly, typeName);
            // Without hints, the signature comes from the arguments' runtime types, so a null
            // argument throws here. With no arguments, the empty signature selects the
            // parameterless constructor.
            var resolvedTypeHints = typeHints ?? args.Select(a => a.GetType()).ToArray();

            var constructor = type.GetConstructor(resolvedTypeHints);

            if (constructor == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve constructor for " + typeName);

            return constructor.Invoke(args);
        }

        public static object InvokeSoleConstructor(Assembly xunit3Assembly, string typeName, params object[] args)
        {
            // Takes the first public constructor GetConstructors returns, ignoring argument types;
            // with several constructors, reflection order decides.
            var constructor = ResolveType(xunit3Assembly, typeName).GetConstructors().First();
            if (constructor == null)
                Xunit3IntegrationException.ThrowVersionIncompatibilityException(xunit3Assembly, "Failed to resolve constructor for " + typeName);

            return constructor.Invoke(args);
        }
    }
}

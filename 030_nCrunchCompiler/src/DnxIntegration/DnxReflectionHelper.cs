/*
 * Reflection helpers that build and read objects whose types come from assemblies loaded at run
 * time, turning lookup failures into exceptions with descriptive messages.
 */
using System;
using nCrunch.Common.Containers;
using nCrunch.Reflection;
using System.Reflection;

namespace nCrunch.Compiler.DnxIntegration
{
	public static class DnxReflectionHelper
	{
        /// <summary>
        /// Tries each search path in order and returns the first non-null instance. With no search
        /// paths, or when every one returns null, it throws and lists the paths.
        /// </summary>
        public static object CreateInstance(object[] constructorParams, params ReflectionSearchPath[] searchPaths)
        {
            foreach (var searchPath in searchPaths)
            {
                var instance = searchPath.TryCreateInstance(constructorParams);
                if (instance != null)
                {
                    return instance;
                }
            }

			throw new Exception("Unable to create an instance within any of the following search paths: '" + searchPaths.JoinAsStrings(" | ") + "'.");
        }

        public static object GetPropertyValue(this object instance, string propertyName)
        {
            PropertyInfo matchingProperty = instance.GetType().GetProperty(propertyName);
            if (matchingProperty == null)
            {
                throw new Exception("Unable to locate property '" + instance.GetType().FullName + "." + propertyName + "'.");
            }

            try
            {
                // A property without a public getter yields a null getter here, and that failure
                // is wrapped as well.
                return matchingProperty.GetGetMethod().Invoke(instance, new object[] {});
            }
            catch (Exception e)
            {
                throw new Exception("Failed to read property '" + instance.GetType().FullName + "." + propertyName + "': " + e);
            }
        }
	}
}

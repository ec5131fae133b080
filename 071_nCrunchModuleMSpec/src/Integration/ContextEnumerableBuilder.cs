/*
 * Builds a ContextEnumerable closed over a context type known only at run time. It then fills that
 * object's protected _contexts field by reflection.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Module.MSpec.Integration
{
	internal static class ContextEnumerableBuilder
	{
		public static object CreateForReflectedContexts(IEnumerable<ReflectedContext> contexts)
		{
			var type = ReflectedContext.ContextType;
            var result = createGeneric(typeof(ContextEnumerable<>), type);
            // The name must match ContextEnumerable's field. If it did not, GetField would return
            // null and SetValue would throw.
            var field = result.GetType().GetField("_contexts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            field.SetValue(result, contexts);
            return result;
		}

        static object createGeneric(Type generic, Type innerType, params object[] args)
        {
            var specificType = generic.MakeGenericType(new[] { innerType });
            // With no args, the closed type needs a public parameterless constructor.
            return Activator.CreateInstance(specificType, args);
        }
	}
}

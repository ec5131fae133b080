/*
 * Tells the instrumenter which methods may be instrumented, excluding only certain constructors of
 * MSpec context classes.
 */
using Mono.Cecil;
using nCrunch.Reflection;
using nCrunch.Reflection.Cecil;

namespace nCrunch.TestExecution.Frameworks.MSpec
{
    public class MSpecInstrumentationFilter : IInstrumentationFilter
    {
        #region IInstrumentationFilter Members
        public bool CheckIfMethodCanBeInstrumented(MethodDefinition method)
        {
            // Some MSpec classes use specs within internal (-= static =-) constructors.  Don't instrument these.
            if (!method.IsConstructor) return true;
            if (method.DeclaringType.IsAbstract) return true;
            if (method.HasParameters) return true;
            // Instrumentation is refused only for a parameterless constructor of a non-abstract
            // type that declares at least one Func, Action or It field; every other method may be
            // instrumented.
            if (!HasDelegateFields(ReflectedType.CreateFromCecilType(method.DeclaringType))) return true;
            return false;
        }
        #endregion

        private bool HasDelegateFields(ReflectedType reflectedType)
        {
            // Stops at the first matching field.
            foreach (ReflectedField field in reflectedType.Fields)
            {
                if (field.IsFunc() || field.IsAction() || field.IsIt())
                {
                    return true;
                }
            }
            return false;
        }
    }
}

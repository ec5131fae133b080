/*
 * Classifies a reflected field by the full name of its type. It, Establish and a generic
 * Behaves_like type each give a separate check.
 */
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSpec.Integration
{
	internal class MSpecFieldIdentifier
    {
        public static bool CheckFieldIsSpecification(ReflectedField field)
        {
            return field.FieldType.FullName == "Machine.Specifications.It";
        }

        public static bool CheckFieldIsEstablishedContext(ReflectedField field)
        {
            return field.FieldType.FullName == "Machine.Specifications.Establish";
        }

        public static bool CheckFieldIsBehavior(ReflectedField field)
        {
            // StartsWith accepts any full name beginning with Behaves_like. The generic-argument
            // check then excludes a non-generic type with such a name.
            return field.FieldType.FullName.StartsWith("Machine.Specifications.Behaves_like") &&
                   field.FieldType.HasGenericArguments;
        }

    }
}

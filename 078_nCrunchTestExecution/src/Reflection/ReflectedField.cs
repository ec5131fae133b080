/*
 * Models a field as a member identified by its name alone, and names tests declared by fields
 * using simplified type names.
 */
using nCrunch.Common;

namespace nCrunch.TestExecution.Reflection
{
    public abstract class ReflectedField : ReflectedMember
    {
        public abstract ReflectedType FieldType { get; }

        public abstract ReflectedMethod GetRelevantMethodForAssignedLambdaExpression();

        protected ReflectedField(ReflectedAssembly assembly) : base(assembly)
        {
        }

        public override MethodSignature GetMemberIdentifier()
        {
            // A field has no parameters, so its signature carries only its name.
            return new MethodSignature(Name, null);
        }

        public TestName GetTestName(ReflectedType contextType, TestName.Factory testNameFactory)
        {
            if (contextType.FullName == DeclaringType.FullName)
                return testNameFactory.CreateTestName(DeclaringType.SimplifiedFullName, Name);

            // For an inherited field, a field Test declared on Base and seen from a derived
            // fixture gets the test name "<Base's simplified short name>:Test" under the fixture's
            // simplified full name.
            return testNameFactory.CreateTestName(contextType.SimplifiedFullName, $"{DeclaringType.SimplifiedShortName}:{Name}");
        }

        public TestName GetTestName(ReflectedType contextType, string simplifiedBehaviorTypeName, TestName.Factory testNameFactory)
        {
            return testNameFactory.CreateTestName(contextType.SimplifiedFullName, $"{simplifiedBehaviorTypeName}:{Name}");
        }
    }
}

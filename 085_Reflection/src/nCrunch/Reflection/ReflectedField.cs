/*
 * Builds test names and member identifiers for a reflected field, identifying it by its name alone
 * and qualifying the test name with the declaring type's short name when the context type differs.
 */
using nCrunch.Common;


namespace nCrunch.Reflection
{
	public abstract class ReflectedField : ReflectedMember
	{
		public abstract ReflectedType FieldType { get; }

		public override MethodSignature GetMemberIdentifier()
		{
			return new MethodSignature(Name, null);
		}

		public TestName GetTestName(ReflectedType contextType, TestName.Factory testNameFactory)
		{
		    // Full names are compared: field f declared in B, seen from context A, yields member
		    // "B.f" under A's simplified full name.
		    return contextType.FullName == DeclaringType.FullName ? testNameFactory.CreateTestName(DeclaringType.SimplifiedFullName, Name) : testNameFactory.CreateTestName(contextType.SimplifiedFullName, DeclaringType.SimplifiedShortName + "." + Name);
		}

	    public TestName GetTestName(ReflectedType contextType, string simplifiedBehaviorTypeName, TestName.Factory testNameFactory)
		{
			return testNameFactory.CreateTestName(contextType.SimplifiedFullName, simplifiedBehaviorTypeName + "." + Name);
		}
	}
}

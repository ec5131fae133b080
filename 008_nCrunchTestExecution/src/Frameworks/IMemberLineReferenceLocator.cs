/*
 * Declares a single void operation on a reflected type, so implementations must store any findings
 * elsewhere.
 */
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution.Frameworks
{
	public interface IMemberLineReferenceLocator
	{
		void LocateMemberLineReferencesInType(ReflectedType type);
	}
}

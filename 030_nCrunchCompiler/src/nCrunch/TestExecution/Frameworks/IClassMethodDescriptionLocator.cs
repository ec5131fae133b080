/*
 * Pulls class member data from one reflected type, optionally hashing every method.
 */
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution.Frameworks
{
    public interface IClassMethodDescriptionLocator
    {
        void ExtractClassMemberDataFromType(ReflectedType type, bool hashAllMethods);
    }
}

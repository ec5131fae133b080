/*
 * Declares the search for one framework's tests in a reflected assembly. It takes the assembly's
 * file path, two lists of referenced assembly paths (current and original), the component name,
 * the platform type and the dynamic proxies. It returns a FrameworkTestSearchResult.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using System.Collections.Generic;

namespace nCrunch.TestExecution
{
    public interface ITestFrameworkDiscoverer
    {
        FrameworkTestSearchResult FindFrameworkTestsInAssembly(
            ReflectedAssembly assembly,
            FilePath assemblyFilePath,
            IList<FilePath> referencedAssemblyFilePaths,
            IList<FilePath> referencedAssemblyOriginalFilePaths,
            ComponentUniqueName testComponentUniqueName,
            PlatformType platformType,
            DynamicProxy[] dynamicProxies);
    }
}

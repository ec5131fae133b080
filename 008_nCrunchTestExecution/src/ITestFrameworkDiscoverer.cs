/*
 * Contract for searching a reflected assembly for framework tests. It takes the assembly's file
 * path, the referenced assembly paths in both current and original form, the test component's
 * unique name, the platform type and the dynamic proxies, and returns a search result.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public interface ITestFrameworkDiscoverer
    {
        FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> referencedAssemblyOriginalFilePaths, ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies);
    }
}

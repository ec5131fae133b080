/*
 * Runs each test framework discoverer over an assembly, merges what they report and turns the
 * combined framework tests into discovered tests. Discoverers are handled in array order. Each one
 * is created fresh by reflection, given only the dynamic proxies tagged with its framework name,
 * and has its tests stamped with that name. Tests, warnings and removed warnings are appended to
 * local lists that the lambdas capture. With no discoverers, or no tests found, the result carries
 * an empty test list.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution.Frameworks;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.TestExecution.Reflection;

#endregion

namespace nCrunch.TestExecution
{
    public class TestFinder
    {
        public TestFinderDiscoveryResult FindTestsForFrameworks(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> referencedAssemblyOriginalFilePaths, DescribedTestFrameworkDiscoverer[] describedDiscoverers, ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies)
        {
            var discoveredTests = new List<DiscoveredTest>();
            var frameworkTests = new List<FrameworkTest>();
            var warningsWithHintText = new List<WarningWithHintText>();
            var removedWarnings = new List<WarningId>();

            if (describedDiscoverers.Length > 0)
                PerfTracker.Current.TrackActivity("Discover tests", () =>
                {
                    foreach (var describedDiscoverer in describedDiscoverers)
                        PerfTracker.Current.TrackActivity("Discover tests using " + describedDiscoverer.Description.FrameworkName, () =>
                        {
	                        // Activator.CreateInstance needs the resolved type to have a public
	                        // parameterless constructor, and the type must implement
	                        // ITestFrameworkDiscoverer, or the call or the cast throws.
	                        var discoverer = (ITestFrameworkDiscoverer) Activator.CreateInstance(describedDiscoverer.Discoverer.ResolvedType);
	                        // When dynamicProxies is null, the null-conditional gives null, so the
	                        // discoverer receives null rather than an empty array.
	                        var dynamicProxiesForCurrentTestFramework = dynamicProxies?.Where (p => p.Info.TestFrameworkName == describedDiscoverer.Description.FrameworkName).ToArray();
	                        var testSearchResult = discoverer.FindFrameworkTestsInAssembly (assembly, assemblyFilePath, referencedAssemblyFilePaths, referencedAssemblyOriginalFilePaths, testComponentUniqueName, platformType, dynamicProxiesForCurrentTestFramework);
	                        // Overwrites the framework name on every test this discoverer found
	                        // with the name from its description.
	                        testSearchResult.FrameworkTests.Do (t => t.TestFrameworkName = describedDiscoverer.Description.FrameworkName);

	                        frameworkTests.AddRange(testSearchResult.FrameworkTests);
	                        warningsWithHintText.AddRange(testSearchResult.WarningsWithHintText);
	                        removedWarnings.AddRange(testSearchResult.RemovedWarnings);
                        });

                    // The factory is fetched only when at least one test was found; otherwise
                    // discoveredTests keeps its initial empty list.
                    if (frameworkTests.Count > 0)
                    {
	                    var factory = assembly.GetDiscoveredTestFactory ();
                        PerfTracker.Current.TrackActivity("Augment test discovery results with NCrunch metadata", () => discoveredTests = factory.CreateDiscoveredTests (assembly, frameworkTests, testComponentUniqueName).ToList());
                    }
                });

            return new TestFinderDiscoveryResult(discoveredTests, warningsWithHintText, removedWarnings);
        }
    }
}

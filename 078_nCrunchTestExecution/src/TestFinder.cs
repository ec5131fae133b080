/*
 * Runs each supplied framework discoverer against one assembly, pools what they find, and turns
 * the pooled framework tests into discovered tests built by the assembly's test factory. Each
 * discoverer is created by reflection and receives only the dynamic proxies tagged with its own
 * framework name. Its tests are stamped with that name before pooling, and its warnings and
 * removed warnings are pooled alongside. The whole pass is timed as nested performance-tracker
 * activities. An empty discoverer array yields a result holding three empty lists.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public class TestFinder
    {
        public TestFinderDiscoveryResult FindTestsForFrameworks(ReflectedAssembly assembly, FilePath assemblyFilePath,
            IList<FilePath> referencedAssemblyFilePaths,
            IList<FilePath> referencedAssemblyOriginalFilePaths,
            DescribedTestFrameworkDiscoverer[] describedDiscoverers,
            ComponentUniqueName testComponentUniqueName,
            PlatformType platformType,
            DynamicProxy[] dynamicProxies)
        {
            // The lists start empty so the result is complete even when no discoverer runs or none
            // finds tests.
            var discoveredTests = new List<DiscoveredTest>();
            var frameworkTests = new List<FrameworkTest>();
            var warningsWithHintText = new List<WarningWithHintText>();
            var removedWarnings = new List<WarningId>();

            if (describedDiscoverers.Length > 0)
            {
                PerfTracker.Current.TrackActivity("Discover tests", () =>
                {
                    foreach (var describedDiscoverer in describedDiscoverers)
                    PerfTracker.Current.TrackActivity("Discover tests using " + describedDiscoverer.Description.FrameworkName, () =>
                    {
                        // A new discoverer instance is created on each call, so an instance is not
                        // reused across assemblies.
                        var discovereryMethod = (ITestFrameworkDiscoverer)System.Activator.CreateInstance(describedDiscoverer.Discoverer.ResolvedType);
                        // The ?. operator passes null on when no proxy array was given; otherwise
                        // only proxies whose framework name matches this discoverer's are kept.
                        var searchResult = discovereryMethod.FindFrameworkTestsInAssembly(assembly, assemblyFilePath, referencedAssemblyFilePaths, referencedAssemblyOriginalFilePaths, testComponentUniqueName, platformType, dynamicProxies?.Where(p => p.Info.TestFrameworkName == describedDiscoverer.Description.FrameworkName).ToArray());
                        // Each test is tagged with the framework that found it before the lists
                        // are merged, since after merging its source can no longer be told.
                        searchResult.FrameworkTests.Do(t => t.TestFrameworkName = describedDiscoverer.Description.FrameworkName);
                        frameworkTests.AddRange(searchResult.FrameworkTests);
                        warningsWithHintText.AddRange(searchResult.WarningsWithHintText);
                        removedWarnings.AddRange(searchResult.RemovedWarnings);
                    });

                    // When nothing was found the factory is never fetched, and discoveredTests
                    // stays the empty list from above.
                    if (frameworkTests.Count > 0)
                    {
                        var factory = assembly.GetDiscoveredTestFactory();

                        PerfTracker.Current.TrackActivity("Augment test discovery results with NCrunch metadata", () =>
                        {
                            // This assigns a captured local, so the new list is what the return
                            // statement below sees.
                            discoveredTests = factory.CreateDiscoveredTests(assembly, frameworkTests, testComponentUniqueName).ToList();
                        });
                    }
                });
            }

            return new TestFinderDiscoveryResult(discoveredTests, warningsWithHintText, removedWarnings);
        }
    }
}

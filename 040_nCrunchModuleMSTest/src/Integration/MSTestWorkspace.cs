/*
 * Works out which DeploymentItem attributes apply to the tests to run and deploys them into the
 * runtime workspace directory while the workspace is being constructed. Items come from the test
 * methods and from their fixture types, and each attribute can give one item relative to the test
 * assembly's folder and one relative to the solution directory. Along the way it records which
 * fixtures use deployment items, so that callers can choose a working directory for those
 * fixtures.
 */
#region

using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution.Reflection;

#endregion

namespace nCrunch.Module.MSTest.Integration
{
    internal class MSTestWorkspace
    {
        #region Constructors

        /// <summary>
        /// All discovery and deployment happens here, so once construction returns, the items are
        /// already in TestWorkingDirectory.
        /// </summary>
        public MSTestWorkspace(MSTestNames names, DirectoryPath solutionDirectory, DirectoryPath runtimeWorkspacePath, ReflectedAssembly testAssembly, TestName[] testsToRunInWorkspace)
        {
            _names = names;
            _solutionDirectory = solutionDirectory;
            // Paths relative to the executable are resolved from the folder that holds the test
            // assembly.
            _binaryWorkspacePath = testAssembly.FilePath.Directory;
            TestWorkingDirectory = runtimeWorkspacePath;
            FixtureIdsUsingDeploymentItems = new HashSet<TestName>();

            var deploymentItems = findDeploymentItems(testsToRunInWorkspace, testAssembly);
            deployItemsForTests(deploymentItems);
        }

        #endregion

        #region Public members

        public DirectoryPath TestWorkingDirectory { get; private set; }
        public HashSet<TestName> FixtureIdsUsingDeploymentItems { get; private set; }

        #endregion

        #region Utility methods

        /// <summary>
        /// Deploys in the reverse of discovery order: fixture-level items before method-level ones,
        /// and for each attribute the solution-relative item before the executable-relative one.
        /// </summary>
        private void deployItemsForTests(IList<MSTestDeploymentItem> deploymentItems)
        {
            deploymentItems = deploymentItems.Reverse().ToArray();

            foreach (var deploymentItem in deploymentItems)
                deploymentItem.Deploy(TestWorkingDirectory);
        }

        /// <summary>
        /// Method items are collected first, then type items; a fixture is recorded when one of the
        /// tests to run, or any public method of its type, carries a DeploymentItem attribute.
        /// </summary>
        private IList<MSTestDeploymentItem> findDeploymentItems(TestName[] testsToRunInWorkspace, ReflectedAssembly testAssembly)
        {
            var allItems = new List<MSTestDeploymentItem>();

            foreach (var testName in testsToRunInWorkspace)
            {
                // Tests whose name does not resolve to a parameterless method are skipped.
                var method = testAssembly.GetParameterlessMethodFromTestName(testName);

                if (method == null)
                    continue;

                var methodDeploymentItems = getDeploymentItems(method.AttributesWithoutInheritance).ToArray();
                if (methodDeploymentItems.Any())
                {
                    allItems.AddRange(methodDeploymentItems);
                    // The fixture is recorded, not the test, because working directories are
                    // chosen per fixture.
                    FixtureIdsUsingDeploymentItems.Add(testName.TestFixtureName);
                }
            }

            // Distinct ensures each fixture's own attributes are collected only once, however many
            // of its tests are run.
            foreach (var fixtureIdentifier in testsToRunInWorkspace.Select(t => t.TestFixtureName).Distinct())
            {
                var type = testAssembly.GetTypeFromTestName(fixtureIdentifier);
                if (type == null)
                    continue;

                var typeDeploymentItems = getDeploymentItems(type.AttributesWithoutInheritance).ToArray();
                // A type with no items of its own is still recorded when any of its public methods
                // has the attribute, even a method that is not being run.
                if (typeDeploymentItems.Any() || typeContainsMethodsWithDeploymentItems(type))
                {
                    allItems.AddRange(typeDeploymentItems);
                    FixtureIdsUsingDeploymentItems.Add(fixtureIdentifier);
                }
            }

            return allItems;
        }

        /// <summary>
        /// Only public methods are checked, and only for the attribute declared directly on them.
        /// </summary>
        private bool typeContainsMethodsWithDeploymentItems(ReflectedType type)
        {
            foreach (var method in type.Methods.Where(m => m.IsPublic))
                if (method.ImplementsAttributeWithoutInheritance(_names.DeploymentItem))
                    return true;

            return false;
        }

        /// <summary>
        /// Keeps only attributes whose type full name equals the DeploymentItem name. Each one can
        /// give zero, one or two items, since TryCreate may return null for either base directory.
        /// </summary>
        private IList<MSTestDeploymentItem> getDeploymentItems(IEnumerable<ReflectedAttribute> attributes)
        {
            var items = new List<MSTestDeploymentItem>();
            foreach (var attribute in attributes)
            {
                if (attribute.AttributeType.FullName != _names.DeploymentItem)
                    continue;

                var relativeToExecutable = MSTestDeploymentItem.TryCreate(attribute, _binaryWorkspacePath);
                if (relativeToExecutable != null)
                    items.Add(relativeToExecutable);

                // A null solution directory limits each attribute to the executable-relative item.
                if(_solutionDirectory != null)
                {
                    relativeToExecutable = MSTestDeploymentItem.TryCreate(attribute, _solutionDirectory);

                    if (relativeToExecutable != null)
                        items.Add(relativeToExecutable);
                }
            }

            return items;
        }

        #endregion

        #region Private members

        private readonly DirectoryPath _binaryWorkspacePath;
        private MSTestNames _names;
        private readonly DirectoryPath _solutionDirectory;

        #endregion
    }
}

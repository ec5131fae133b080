/*
 * Creates an instance of each test framework extension from its reference at construction, then
 * collects a description from each instance. The descriptions are keyed by framework name, with an
 * error message for each framework whose description could not be produced.
 */
namespace nCrunch.Core.TestManagement
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using nCrunch.Common.ModuleManagement;
    using nCrunch.Compiler;
    using nCrunch.TestExecution;
    using nCrunch.TestExecution.Frameworks;

    public class TestFrameworkRegistry : ITestFrameworkRegistry
    {
        private List<ITestFramework> _frameworks;

        public TestFrameworkRegistry(IList<ModuleExtensionReference> testFrameworkExtensionReferences)
        {
            registerTestAdapters(testFrameworkExtensionReferences);
        }

        private void registerTestAdapters(IList<ModuleExtensionReference> testFrameworkExtensionReferences)
        {
            // Instances are created once, here; an instance that is not an ITestFramework makes
            // the constructor throw InvalidCastException.
            _frameworks = testFrameworkExtensionReferences.Select(t => (ITestFramework) t.GetInstance()).ToList();
        }

        public FrameworkDescriptionData GetDescriptionForEachFramework()
        {
            var descriptionsByName = new Dictionary<string, TestFrameworkDescription>();
            var errors = new List<string>();

            foreach (var framework in _frameworks)
            {
                try
                {
                    var frameworkDescription = framework.GetDescription();
                    // Records the concrete framework class, which later selects its utilisation
                    // type.
                    frameworkDescription.FrameworkType = new ModuleTypeReference(framework.GetType());
                    // When two frameworks report the same name, the later one is kept.
                    descriptionsByName[frameworkDescription.FrameworkName] = frameworkDescription;
                }
                catch (Exception e)
                {
                    // One failing framework does not stop the rest; its exception text goes into
                    // the error list.
                    errors.Add("Unable to load description for framework '" + framework.GetType().FullName + "': " + e);
                }
            }

            return new FrameworkDescriptionData(descriptionsByName, errors);
        }
    }
}

/*
 * Records which test frameworks apply and whether each is discovered by dynamic or static
 * analysis. The constructor copies both input lists into arrays and also builds one combined
 * array. The versioned-reference check searches the combined array. Logging walks the two separate
 * arrays instead.
 */
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.TestExecution.Frameworks
{
    [Serializable]
    public class TestFrameworkSelection
    {
        public TestFrameworkSelection(
            IList<TestFrameworkDescription> frameworksRequiringDynamicAnalysis,
            IList<TestFrameworkDescription> frameworksRequiringStaticAnalysis)
        {
            FrameworksRequiringDynamicAnalysis = frameworksRequiringDynamicAnalysis.ToArray();
            FrameworksRequiringStaticAnalysis = frameworksRequiringStaticAnalysis.ToArray();
            // Dynamic frameworks come first in the combined array. A framework passed in both
            // lists appears twice, which only repeats work in the check below.
            AllApplicableFrameworks = frameworksRequiringDynamicAnalysis.Concat(frameworksRequiringStaticAnalysis).ToArray();
        }

        public TestFrameworkDescription[] AllApplicableFrameworks { get; private set; }
        public TestFrameworkDescription[] FrameworksRequiringStaticAnalysis { get; private set; }
        public TestFrameworkDescription[] FrameworksRequiringDynamicAnalysis { get; private set; }

        /// <summary>
        /// Returns true at the first versioned framework assembly name that
        /// assemblyFile.HasSameExtensionlessFileName accepts. Names that are not versioned are
        /// skipped, and with no frameworks the result is false.
        /// </summary>
        public bool CheckAssemblyFileIsVersionedFrameworkReference(FilePath assemblyFile)
        {
            foreach (var framework in AllApplicableFrameworks)
            {
                foreach (var assemblyName in framework.FrameworkAssemblyNames)
                {
                    if (assemblyName.IsVersioned && assemblyFile.HasSameExtensionlessFileName(assemblyName.Name))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a heading, then one line for each static framework, then one for each dynamic
        /// framework. The log order is therefore the reverse of the grouping in
        /// AllApplicableFrameworks.
        /// </summary>
        public void WriteToLogger()
        {
            Logger.LogLine("Test framework selection: ");
            FrameworksRequiringStaticAnalysis.Do(f =>
            {
                Logger.LogLine("{0}: To be analysed statically", f.FrameworkType);
            });
            FrameworksRequiringDynamicAnalysis.Do(f =>
            {
                Logger.LogLine("{0}: To be analysed dynamically", f.FrameworkType);
            });
        }
    }
}

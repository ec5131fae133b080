using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Tests.ConsoleTool;
using nCrunch.Tests.GridNode;
using Xunit;

namespace nCrunch.Tests.Modules
{
    public class ModuleConsoleRunTests
    {
        /// <summary>
        /// Each module's job from the console tool's start: NCrunch.exe builds the sample solution, the module loaded
        /// from its manifest finds the tests and the task runner runs them; the results report lists each test with its
        /// outcome (a fixture's own row, failed by its failing child, is left aside). The copy keeps the sample's place
        /// relative to the stand-in framework assembly it references; the results go outside the project folder, whose
        /// default items would otherwise take in the engine's own log.
        /// </summary>
        [Theory]
        [InlineData("XUnit3", null, "Fails=Failed|Increments(value: 1, expected: 2)=Passed|Increments(value: 2, expected: 3)=Passed|Passes=Passed")]
        [InlineData("NUnit3", null, "Fails=Failed|Increments(1,2)=Passed|Increments(2,3)=Passed|Passes=Passed|RunsOnlyWhenAsked=NotRun")]
        [InlineData("MSTest", null, "Fails=Failed|Increments (1, 2)=Passed|Increments (2, 3)=Passed|Passes=Passed|Throws=Passed")]
        [InlineData("NUnit2", "stubs/NUnit/nunit.framework/bin/nunit.framework.dll", "Fails=Failed|Increments(1,2)=Passed|Increments(2,4)=Failed|Passes=Passed|RunsOnlyWhenAsked=NotRun")]
        [InlineData("MSpec", "stubs/MSpec/bin/Machine.Specifications.dll", "should give five=Failed|should give four=Passed")]
        [InlineData("Gallio", "bin/MbUnit.dll", "Fails=Failed|Passes=Passed")]
        public void TheConsoleToolReportsTheSampleTestsWithTheirOutcomes(string sample, string frameworkAssembly, string outcomes)
        {
            using (var directory = new ConsoleDirectory())
            {
                var root = Path.Combine(directory.Path, "repository");
                var project = directory.CopySample(Path.Combine("repository", "tests", "nCrunch.Tests", "Samples", sample), sample);
                if (frameworkAssembly != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, frameworkAssembly)));
                    File.Copy(Path.Combine(GridNodeProcess.BinDirectory, "..", frameworkAssembly), Path.Combine(root, frameworkAssembly));
                }
                var results = Path.Combine(directory.Path, "results");

                var result = directory.Run(project, sample + "Sample.sln /VS dotnet /R /O " + results + " -NCrunchCacheStoragePath " + Path.Combine(directory.Path, "cache"));

                Assert.True(result.ExitCode == 2, result.Output);
                Assert.Contains("Result: TestFailure", result.Output);
                var tests = XDocument.Load(Path.Combine(results, "NCrunchResults.xml")).Descendants("test").Where(t => !t.Attribute("name").Value.EndsWith("*"));
                Assert.Equal(outcomes.Split('|'), tests.Select(t => t.Attribute("name").Value.Substring(t.Attribute("fixture").Value.Length) + "=" + t.Attribute("result").Value).OrderBy(t => t, StringComparer.Ordinal));
            }
        }
    }
}

/*
 * Writes the console run's outcome to TeamCity as service messages. A result other than OK
 * produces a buildProblem, each ignored test produces a testIgnored message, and the line coverage
 * totals are written as build statistics. Report always returns OK, so a failing result reaches
 * TeamCity only through the buildProblem message.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.Logging;

namespace NCrunch.Console
{
    public class TeamCityConsoleReturnResultReporter : ConsoleReturnResultReporter
    {
        public TeamCityConsoleReturnResultReporter(IOutputWriter outputWriter)
            : base(outputWriter)
        {
        }

        public override ConsoleReturnResult Report(IConsoleOutput consoleOutput, ICollection<ModelTest> allTests)
        {
            var result = consoleOutput.DetermineConsoleReturnResult();
            if (result != ConsoleReturnResult.OK)
            {
                var message = consoleOutput.WriteDecisionInput();
                // The decision input goes through the asynchronous reporter's queue while the
                // buildProblem is written directly, so the two lines may appear in either order.
                ServiceLocator.Get<TeamCityAsyncReporter>().LogLine(new TeamCityLogMessage {Line = message, Verbosity = LogVerbosity.Error});
                writeToTeamCity("buildProblem description='NCrunch result: " + result + "'");
            }

            if (allTests != null)
            {
                // A test is listed as ignored when IgnoredFilter accepts it and it is neither
                // explicit nor a fixture test.
                var ignoredTests = allTests.Where(test => IgnoredFilter(test) && !test.DiscoveryData.IsExplicit && !test.TestName.IsFixtureTest);
                foreach (var test in ignoredTests)
                {
                    writeToTeamCity("testIgnored name='" + test.TestName.FullTestName.TeamCityEscape() + "'");
                }
            }

            var solutionCoverage = consoleOutput.DetermineSolutionCoverage();

            writeToTeamCity(
                               $"buildStatisticValue key='CodeCoverageAbsLTotal' value='{solutionCoverage.CompiledLines}'");
            writeToTeamCity(
                               $"buildStatisticValue key='CodeCoverageAbsLCovered' value='{solutionCoverage.CoveredLines}'");

            return ConsoleReturnResult.OK;
        }

        /// <summary>
        /// Counts a test as ignored when it is marked ignored or out of date; subclasses can narrow
        /// this.
        /// </summary>
        protected virtual bool IgnoredFilter(ModelTest test)
        {
            return test.IsIgnored || test.IsOutOfDate.Value;
        }

        private void writeToTeamCity(string message)
        {
            outputWriter.WriteLine(TeamCityMessage.Format(message, System.DateTimeOffset.Now));
        }
    }
}

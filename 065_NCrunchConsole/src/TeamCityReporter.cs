/*
 * Stamps each message with the current time and hands it to the shared TeamCityAsyncReporter's
 * queue. The timestamp therefore reflects when the message was reported, not when it is written.
 */
using System;
using nCrunch.Common;

namespace NCrunch.Console
{
    public class TeamCityReporter
    {
        private readonly TeamCityAsyncReporter _teamCityAsyncReporter;

        public TeamCityReporter()
        {
            _teamCityAsyncReporter = ServiceLocator.Get<TeamCityAsyncReporter>();
        }

        public void ReportError(TeamCityErrorMessage teamCityErrorMessage)
        {
            // Modifies the caller's object in place, replacing any timestamp it already had.
            teamCityErrorMessage.DateTimeOffset = DateTimeOffset.Now;
            _teamCityAsyncReporter.QueueReportError(teamCityErrorMessage);
        }

        public void ReportCompilationMessages(TeamCityCompilationMessage teamCityCompilationMessage)
        {
            teamCityCompilationMessage.DateTimeOffset = DateTimeOffset.Now;
            _teamCityAsyncReporter.QueueReportCompilationMessages(teamCityCompilationMessage);
        }

        public void ReportTestSuiteMessage(TeamCityTestSuiteMessage teamCityTestSuiteMessage)
        {
            teamCityTestSuiteMessage.DateTimeOffset = DateTimeOffset.Now;
            _teamCityAsyncReporter.QueueReportTestSuiteMessage(teamCityTestSuiteMessage);
        }
    }
}

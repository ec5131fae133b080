/*
 * Forwards engine events from the event router to a TeamCity reporter. The constructor subscribes
 * only to the system enable and disable events. Each enable attaches the handlers for builds,
 * project loads, global errors and error events, and each disable detaches them. Test completion
 * is attached and detached only when test reporting is on. Global errors are removed from the
 * error manager after they are reported. Completed tests are filtered by an optional selector and
 * named by component and display name before being sent as one suite message per event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Grid;
using nCrunch.TestExecution;

namespace NCrunch.Console
{
    public class TeamCityStatusReporter
    {
        private readonly TeamCityReporter _teamCityReporter;
        private readonly bool _testReportingEnabled;
        /// <summary>
        /// Optional test selector; when null, every test found in the model is reported.
        /// </summary>
        private SelectorNode _parametersTeamCityTestFilter;

        public TeamCityStatusReporter(bool disableTestReporting, SelectorNode parametersTeamCityTestFilter = null)
        {
            _parametersTeamCityTestFilter = parametersTeamCityTestFilter;
            _teamCityReporter = new TeamCityReporter();
            // Read by both the enable and disable handlers, so the test subscription is added and
            // removed under the same condition.
            _testReportingEnabled = !disableTestReporting;

            EventRouter.SubscribeTo<SystemEnabledEvent>(systemIsEnabled);
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemIsDisabled);
        }

        private void systemIsDisabled(SystemDisabledEvent systemDisabledEvent)
        {
            if (_testReportingEnabled)
            {
                EventRouter.UnsubscribeFrom<TestExecutionCompletedEvent>(testExecutionCompleted);
            }
            EventRouter.UnsubscribeFrom<PrimaryBuildCompletedEvent>(buildCompleted);
            EventRouter.UnsubscribeFrom<AllProjectsAddedEvent>(allProjectsAdded);
            EventRouter.UnsubscribeFrom<GlobalErrorsUpdatedEvent>(globalErrorsUpdated);
            EventRouter.UnsubscribeFrom<ErrorEvent>(errorEventHandler);
        }

        private void systemIsEnabled(SystemEnabledEvent systemEnabledEvent)
        {
            if (_testReportingEnabled)
            {
                EventRouter.SubscribeTo<TestExecutionCompletedEvent>(testExecutionCompleted);
            }

            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(buildCompleted);
            EventRouter.SubscribeTo<AllProjectsAddedEvent>(allProjectsAdded);
            EventRouter.SubscribeTo<GlobalErrorsUpdatedEvent>(globalErrorsUpdated);
            EventRouter.SubscribeTo<ErrorEvent>(errorEventHandler);
        }

        private void errorEventHandler(ErrorEvent errorEvent)
        {
            _teamCityReporter.ReportError(
                new TeamCityErrorMessage
                {
                    Name = errorEvent.Error.Message,
                    Text = errorEvent.Error.Details
                });
        }

        void globalErrorsUpdated(GlobalErrorsUpdatedEvent globalErrorsUpdatedEvent)
        {
            // Reports from a copy of the error list so that the loop does not iterate the
            // manager's live collection.
            foreach (var error in ServiceLocator.Get<GlobalErrorManager>().Errors.ToList())
            {
                _teamCityReporter.ReportError(new TeamCityErrorMessage() { Name = error.Name, Text = error.Text, Critical = error.Critical });
            }
            // Clears the reported errors by id so that a later update event does not report them
            // again.
            ServiceLocator.Get<GlobalErrorManager>().RemoveErrors(ServiceLocator.Get<GlobalErrorManager>().Errors.ToList().Select(e => e.Id).ToArray());
        }

        void allProjectsAdded(AllProjectsAddedEvent e)
        {
            foreach (var snapshotComponent in ServiceLocator.Get<ISnapshot>().SnapshotComponents)
            {
                // Only components with at least one load error are reported, and their warnings go
                // only into that message.
                if (snapshotComponent.LoadErrors.Count > 0)
                {
                    _teamCityReporter.ReportCompilationMessages(new TeamCityCompilationMessage
                    {
                        ComponentName = snapshotComponent.DteName,
                        Errors = snapshotComponent.LoadErrors.Select(s => s.ToString()).ToList(),
                        Warnings = snapshotComponent.Warnings.Select(w => formatWarning(w.Key)).ToList(),
                        Verb = "project added"
                    });
                }
            }
        }

        private static string formatWarning(WarningId warningId)
        {
            var name = Warnings.GetWarningById(warningId).Name;
            var description = Warnings.GetWarningById(warningId).Description;
            // For a warning named N with description D, the result is "N ", two newlines, then "
            // D".
            return name + " " + Environment.NewLine + Environment.NewLine + " " + description;
        }

        void buildCompleted(PrimaryBuildCompletedEvent e)
        {
            _teamCityReporter.ReportCompilationMessages(new TeamCityCompilationMessage
            {
                ComponentName = e.Component.DteName,
                Errors = e.BuildOutput?.WorkspaceErrors.Select(we => we.ToString()).Concat(e.BuildOutput.BuildErrors.Select(be => be.ToString())).ToList(),
                Warnings = e.BuildOutput?.BuildWarnings.Select(bw => bw.ToString()).ToList(),
                Messages = e.BuildLogs.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                Verb = "build"
            });
        }

        void testExecutionCompleted(TestExecutionCompletedEvent e)
        {
            var models = ServiceLocator.Get<IModelDataStore>();
            var teamCityTestSuiteMessage = new TeamCityTestSuiteMessage();

            foreach (var test in e.Tests)
            {
                var modelTest = models.GetTest(test.TestName);

                // Tests that the model data store does not know are left out of the suite.
                if (modelTest == null) 
                    continue;
                
                // With no filter, "!null" is null and "?? false" gives false, so the test is kept.
                // A filter returning true gives "!true", which is false, so the test is kept; a
                // filter returning false makes the test skipped.
                if (!_parametersTeamCityTestFilter?.Evaluate(modelTest) ?? false)
                    continue;

                var modelTestName = getTestName(test, modelTest);
                var executedOnNode = modelTest.ExecutionOutput?.ExecutedOnNode;

                teamCityTestSuiteMessage.TeamCityTestMessages.Add(new TeamCityTestSuiteMessage.TeamCityTestMessage
                    {
                        DisplayName = modelTestName,
                        TraceOutput = test.TraceOutput,
                        Failed = test.Result == ExecutedTest.ExecutionResult.Failed,
                        FailureDetails = test.Exceptions?.FirstOrDefault()?.UnparsedExceptionString,
                        StackTrace = test.Exceptions?.FirstOrDefault(exceptions => exceptions.StackEntries.Any())?.StackEntries[0].Message,
                        Duration = test.TestExecutionTime.TotalMilliseconds,
                        ExecutedOnNode = executedOnNode?.ToString() ?? "(local)"
                    });
            }
            // A suite message is sent for every event, even when every test was skipped and the
            // list is empty.
            _teamCityReporter.ReportTestSuiteMessage(teamCityTestSuiteMessage);
        }

        private static string getTestName(ExecutedTest test, ModelTest modelTest)
        {
            // Fixture tests have ".*" replaced; for example, component "App" and name "Ns.Cls.*"
            // give "App : Ns.Cls._Fixture_".
            var name = test.TestName.IsFixtureTest ? modelTest.LongDisplayName.Replace(".*", "._Fixture_") : modelTest.LongDisplayName;

            return modelTest.ModelComponent.DteName + " : " + name;
        }
    }

    /// <summary>
    /// One batch of test results; the list starts empty so that handlers can add to it without a
    /// null check.
    /// </summary>
    public class TeamCityTestSuiteMessage
    {
        public TeamCityTestSuiteMessage()
        {
            TeamCityTestMessages = new List<TeamCityTestMessage>();
        }

        public List<TeamCityTestMessage> TeamCityTestMessages { get; set; }
        public DateTimeOffset DateTimeOffset { get; set; }

        public class TeamCityTestMessage
        {
            public string DisplayName { get; set; }
            public string TraceOutput { get; set; }
            public bool Failed { get; set; }
            public string FailureDetails { get; set; }
            public string StackTrace { get; set; }
            public double Duration { get; set; }
            public string ExecutedOnNode { get; set; }
        }
    }
}

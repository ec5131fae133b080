/*
 * Forwards NCrunch project load, build and test results into the MSBuild task log passed to the
 * constructor. The constructor subscribes three handlers on the event router, and each handler
 * turns event data into text lines. Load errors, workspace errors, build errors and test failures
 * go out as MSBuild errors. Build warnings go out as warnings, passing tests as High-importance
 * messages, and full build logs as Low-importance messages.
 */
using System;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.TestExecution;

namespace NCrunch.Console
{
    public class MSBuildStatusReporter
    {
        private TaskLoggingHelper _buildLog;

        public MSBuildStatusReporter(TaskLoggingHelper buildLog)
        {
            _buildLog = buildLog;
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(buildCompleted);
            EventRouter.SubscribeTo<TestExecutionCompletedEvent>(testExecutionCompleted);
            EventRouter.SubscribeTo<AllProjectsAddedEvent>(allProjectsAdded);
        }

        /// <summary>
        /// Logs one error per load error for every component of the current ISnapshot, prefixed
        /// with the component's DteName.
        /// </summary>
        private void allProjectsAdded(AllProjectsAddedEvent e)
        {
            foreach (var component in ServiceLocator.Get<ISnapshot>().SnapshotComponents)
            {
                if (component.LoadErrors.Count > 0)
                {
                    foreach (var loadError in component.LoadErrors)
                    {
                        reportError("NCrunch Project Load Error (" + component.DteName + "): " + loadError);
                    }
                }
            }
        }
         
        private void reportError(string errorMessage)
        {
            _buildLog.LogError(errorMessage);
        }

        private void reportWarning(string warningMessage)
        {
            _buildLog.LogWarning(warningMessage);
        }

        /// <summary>
        /// High importance makes the line visible at MSBuild's normal console verbosity.
        /// </summary>
        private void reportMessage(string message)
        {
            _buildLog.LogMessage(MessageImportance.High, message);
        }

        /// <summary>
        /// Writes workspace errors, build errors and build warnings in that order for the event's
        /// component, then the build log at Low importance, which MSBuild shows only at detailed or
        /// diagnostic verbosity.
        /// </summary>
        private void buildCompleted(PrimaryBuildCompletedEvent e)
        {
            foreach (var workspaceError in e.BuildOutput.WorkspaceErrors)
            {
                reportError("NCrunch Workspace Error (" + e.Component.DteName + "): " + workspaceError);
            }

            foreach (var buildError in e.BuildOutput.BuildErrors)
            {
                reportError("NCrunch Build Error (" + e.Component.DteName + "): " + buildError);
            }

            foreach (var buildWarning in e.BuildOutput.BuildWarnings)
            {
                reportWarning("NCrunch Build Warning (" + e.Component.DteName + "): " + buildWarning);
            }

            _buildLog.LogMessage(MessageImportance.Low, e.BuildLogs.ToString());
        }

        private void testExecutionCompleted(TestExecutionCompletedEvent e)
        {
            var dataStore = ServiceLocator.Get<IModelDataStore>();
            foreach (var testResults in e.Tests)
            {
                // Results whose test name is not in the model data store are skipped without any
                // log entry.
                var modelTest = dataStore.GetTest(testResults.TestName);
                if (modelTest != null)
                {
                    // Apostrophes are stripped because the name is wrapped in single quotes in
                    // every message below.
                    var name = modelTest.LongDisplayName.Replace("'", "");

                    // Only Failed counts as a failure; every other ExecutionResult value reaches
                    // the else branch and is logged as PASSED.
                    if (testResults.Result == ExecutedTest.ExecutionResult.Failed)
                    {
                        // The full exception text is used only when the first exception has stack
                        // entries; otherwise the message is just FAILED.
                        if (testResults.Exceptions.Any() && testResults.Exceptions.First().StackEntries.Any())
                        {
                            reportError("Test '" + name + "' FAILED with exception: \r\n" + testResults.Exceptions.First().UnparsedExceptionString);
                        }
                        else
                        {
                            reportError("Test '" + name + "' FAILED");
                        }
                    }
                    else
                    {
                        reportMessage("Test '" + name + "' PASSED");
                    }
                }
            }
        }
    }
}

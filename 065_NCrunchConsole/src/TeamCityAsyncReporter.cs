/*
 * Serialises TeamCity service messages from many producers onto one writer through a background
 * thread. The public Queue and LogLine methods put an object on a shared queue under
 * _messageQueueLock and make sure a worker thread is running. The worker repeatedly drains the
 * whole queue, dispatches each item by type to a formatter, and writes the lines through
 * TeamCityMessage.Format and the IOutputWriter. The _loggerIsActive flag, changed only under the
 * lock, keeps to one worker at a time, and log lines are filtered by a cached verbosity that is
 * refreshed when the setting changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Settings;

namespace NCrunch.Console
{
    public class TeamCityAsyncReporter
    {
        private readonly object _messageQueueLock = new object();
        private readonly Queue _messageQueue;
        private readonly IOutputWriter _writer;
        /// <summary>
        /// True while a worker thread owns draining the queue; set and cleared only under
        /// _messageQueueLock.
        /// </summary>
        private volatile bool _loggerIsActive;
        /// <summary>
        /// Volatile because the settings event handler writes it and the worker thread reads it in
        /// reportLogLine.
        /// </summary>
        private volatile LogVerbosity _currentVerbosity;

        public TeamCityAsyncReporter(IOutputWriter writer)
        {
            _writer = writer;
            _messageQueue = new Queue();
            _currentVerbosity = ServiceLocator.Get<CoreSettings>().LogVerbosity.Get();
            // Keeps the cached verbosity in step with the LogVerbosity setting; the handler runs
            // on the foreground event thread, and the setting's Id is passed along with it.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(
                e => _currentVerbosity = ServiceLocator.Get<CoreSettings>().LogVerbosity.Get(),
                EventSubscriptionThread.Foreground, ServiceLocator.Get<CoreSettings>().LogVerbosity.Id);
        }

        private void report(string message, DateTimeOffset dateTimeOffset)
        {
            var teamCityFormattedMessage = TeamCityMessage.Format(message, dateTimeOffset);
            _writer.WriteLine(teamCityFormattedMessage);
        }

        /// <summary>
        /// Starts a worker only when none is active, so concurrent callers never create a second
        /// thread. Callers already hold the lock, and C# locks are reentrant, so the nested lock
        /// here does not block.
        /// </summary>
        private void processMessages()
        {
            lock (_messageQueueLock)
            {
                if (_loggerIsActive)
                {
                    return;
                }

                _loggerIsActive = true;
                new Thread(processQueue).Start();
            }
        }

        /// <summary>
        /// Items are handled outside the lock, so producers can keep enqueuing while lines are
        /// written. Dispatch is by runtime type in a fixed order, and an object of any other type
        /// is dropped without output.
        /// </summary>
        private void processQueue()
        {
            object[] dequeuedItems;
            while ((dequeuedItems = fetchDequeuedItem()).Length != 0)
            {
                foreach (var dequeuedItem in dequeuedItems)
                {
                    var teamCityCompilationMessage = dequeuedItem as TeamCityCompilationMessage;
                    if (teamCityCompilationMessage != null)
                    {
                        reportCompilationMessages(teamCityCompilationMessage);
                        continue;
                    }

                    var teamCityTestSuiteMessage = dequeuedItem as TeamCityTestSuiteMessage;
                    if (teamCityTestSuiteMessage != null)
                    {
                        reportTestSuiteMessage(teamCityTestSuiteMessage);
                        continue;
                    }

                    var teamCityErrorMessage = dequeuedItem as TeamCityErrorMessage;
                    if (teamCityErrorMessage != null)
                    {
                        reportError(teamCityErrorMessage);
                        continue;
                    }


                    var teamCityLogMessage = dequeuedItem as TeamCityLogMessage;
                    if (teamCityLogMessage != null)
                    {
                        reportLogLine(teamCityLogMessage);
                    }
                }
            }
            // The flag is cleared under the lock and a new worker is started if items remain, so an
            // item enqueued after the last empty fetch is still written. An exception in a report call
            // ends the thread with the flag still set, and no later item is then written.
            lock (_messageQueueLock)
            {
                _loggerIsActive = false;
                if (_messageQueue.Count > 0)
                    processMessages();
            }
        }

        /// <summary>
        /// Takes every queued item in one locked pass, in enqueue order; an empty array tells
        /// processQueue to stop.
        /// </summary>
        private object[] fetchDequeuedItem()
        {
            List<object> dequeuedItems = new List<object>();
            lock (_messageQueueLock)
                while (_messageQueue.Count > 0)
                {
                    var item = _messageQueue.Dequeue();
                    dequeuedItems.Add(item);
                }

            return dequeuedItems.ToArray();
        }

        /// <summary>
        /// Wraps all messages for one component between compilationStarted and compilationFinished,
        /// and every line carries the same timestamp. For example, Verb Build and component Core
        /// give compiler='NCrunch Build: Core'. Errors, warnings and plain messages follow in that
        /// order, and null lists are skipped.
        /// </summary>
        private void reportCompilationMessages(TeamCityCompilationMessage teamCityCompilationMessage)
        {
            var dateTimeOffset = teamCityCompilationMessage.DateTimeOffset;

            report("compilationStarted compiler='NCrunch " +
                       teamCityCompilationMessage.Verb + ": " +
                       teamCityCompilationMessage.ComponentName.TeamCityEscape()
                       + "'", dateTimeOffset);

            if (teamCityCompilationMessage.Errors != null)
            {
                foreach (var error in teamCityCompilationMessage.Errors)
                {
                    report("message text='" + error.TeamCityEscape() + "' status='ERROR'", dateTimeOffset);
                }
            }

            if (teamCityCompilationMessage.Warnings != null)
            {
                foreach (var warning in teamCityCompilationMessage.Warnings)
                {
                    report("message text='" + warning.TeamCityEscape() + "' status='WARNING'", dateTimeOffset);
                }
            }

            if (teamCityCompilationMessage.Messages != null)
            {
                foreach (var message in teamCityCompilationMessage.Messages)
                {
                    report("message text='" + message.TeamCityEscape() + "'", dateTimeOffset);
                }
            }

            report("compilationFinished compiler='NCrunch " +
                       teamCityCompilationMessage.Verb +
                       ": " + teamCityCompilationMessage.ComponentName.TeamCityEscape() + "'", dateTimeOffset);
        }

        /// <summary>
        /// For each test, emits testStarted, then a testStdOut naming the executing node and one
        /// testStdOut per trace line. It then emits testFailed when the test failed and
        /// testFinished with the duration passed through Convert.ToInt32. All lines carry the
        /// suite's timestamp.
        /// </summary>
        private void reportTestSuiteMessage(TeamCityTestSuiteMessage teamCityTestSuiteMessage)
        {
            foreach (var teamCityTestMessage in teamCityTestSuiteMessage.TeamCityTestMessages)
            {
                var convertedDisplayName = teamCityTestMessage.DisplayName.TeamCityEscape();
                var dateTimeOffset = teamCityTestSuiteMessage.DateTimeOffset;

                report("testStarted name='" + convertedDisplayName + "'", dateTimeOffset);

                var executedOnNodeMessage = "NCrunch: This test was executed on server '" + teamCityTestMessage.ExecutedOnNode + "'";
                report("testStdOut name='" + convertedDisplayName + "' out='" + executedOnNodeMessage.TeamCityEscape() + "'", dateTimeOffset);

                if (teamCityTestMessage.TraceOutput != null)
                {
                    // StringSplitOptions.None keeps blank lines, so trace text ending in a newline
                    // produces a final empty testStdOut.
                    var lines = teamCityTestMessage.TraceOutput.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    foreach (var convertedTraceLine in lines)
                    {
                        var escapedTraceLine = convertedTraceLine.TeamCityEscape();
                        report("testStdOut name='" + convertedDisplayName + "' out='" + escapedTraceLine + "'", dateTimeOffset);
                    }
                }

                if (teamCityTestMessage.Failed)
                {
                    // With a stack trace, the escaped trace becomes the message attribute, and
                    // details is added only when FailureDetails is non-empty. Without a stack
                    // trace, testFailed carries just the name.
                    if (!teamCityTestMessage.StackTrace.IsEmptyOrNull())
                    {
                        var detailsMessage = teamCityTestMessage.FailureDetails.IsEmptyOrNull()
                                                ? ""
                                                : " details='" + teamCityTestMessage.FailureDetails.TeamCityEscape() + "'";
                        var stackTraceMessage = teamCityTestMessage.StackTrace.TeamCityEscape();
                        report("testFailed name='" + convertedDisplayName + "' message='" + stackTraceMessage + "'" + detailsMessage, dateTimeOffset);
                    }
                    else
                    {
                        report("testFailed name='" + convertedDisplayName + "'", dateTimeOffset);
                    }
                }

                var duration = Convert.ToInt32(teamCityTestMessage.Duration);

                report($"testFinished name='{convertedDisplayName}' duration='{duration}'", dateTimeOffset);
            }
        }

        private void reportError(TeamCityErrorMessage teamCityErrorMessage)
        {
            // Text is appended after " - " only when non-empty, so Name "Load" and Text "missing"
            // give "Load - missing". Critical errors become a buildProblem; all others become a
            // message with status WARNING.
            var textMessage = teamCityErrorMessage.Text.IsEmptyOrNull() ? "" : " - " + teamCityErrorMessage.Text;
            if (teamCityErrorMessage.Critical)
            {
                report("buildProblem description='" + teamCityErrorMessage.Name.TeamCityEscape() + textMessage.TeamCityEscape() + "'", teamCityErrorMessage.DateTimeOffset);
            }
            else
            {
                report("message text='" + teamCityErrorMessage.Name.TeamCityEscape() + textMessage.TeamCityEscape() + "' status='WARNING'", teamCityErrorMessage.DateTimeOffset);
            }
        }

        private void reportLogLine(TeamCityLogMessage teamCityLogMessage)
        {
            // The verbosity check runs at write time, so lines whose verbosity value is below the
            // current setting are dropped, including lines queued before a setting change.
            if (teamCityLogMessage.Verbosity < _currentVerbosity)
                return;

            // The literal |[ and |] are escaped brackets, so TeamCity shows the thread name and
            // managed thread id inside square brackets before the line.
            var message = $"message text='|[{teamCityLogMessage.ThreadName.TeamCityEscape()}-{teamCityLogMessage.ManagedThreadId}|] {teamCityLogMessage.Line.TeamCityEscape()}'";
            _writer.WriteLine(TeamCityMessage.Format(message + " status='NORMAL'", teamCityLogMessage.DateTimeOffset));
        }

        public void QueueReportError(TeamCityErrorMessage teamCityErrorMessage)
        {
            addToQueue(teamCityErrorMessage);
        }

        /// <summary>
        /// Every public entry point goes through here. The enqueue and the call to processMessages
        /// share one lock hold, so the flag check always sees the new item already queued.
        /// </summary>
        private void addToQueue(object objectToQueue)
        {
            lock (_messageQueueLock)
            {
                _messageQueue.Enqueue(objectToQueue);
                processMessages();
            }
        }

        public void QueueReportCompilationMessages(TeamCityCompilationMessage teamCityCompilationMessage)
        {
            addToQueue(teamCityCompilationMessage);
        }

        public void QueueReportTestSuiteMessage(TeamCityTestSuiteMessage teamCityTestSuiteMessage)
        {
            addToQueue(teamCityTestSuiteMessage);
        }

        public void LogLine(TeamCityLogMessage teamCityLogMessage)
        {
            addToQueue(teamCityLogMessage);
        }
    }
}

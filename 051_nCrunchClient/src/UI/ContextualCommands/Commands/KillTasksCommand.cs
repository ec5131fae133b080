/*
 * Context command that kills executing tasks chosen through tests or task entries. Execute first
 * swaps each UITask for its task id. Inside queued engine code it then converts tests, gathers one
 * distinct id set through getApplicableTaskIds and publishes a KillTaskRequestedEvent for each id.
 * GetName uses the same set, so its wording depends on how many distinct ids the selection yields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class KillTasksCommand : IContextualCommand
    {
        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(SimplifiedTest), typeof(UITask) };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            // Exactly one distinct id gives the singular text. Zero ids, as with a selection
            // holding no ModelTest, Guid or UITask, gives the plural text.
            return getApplicableTaskIds(contextualObjects).Count == 1 ? "Kill executing task" : "Kill executing tasks";
        }

        /// <summary>
        /// Ids come from three sources: the executing tasks of each ModelTest, raw Guid objects and
        /// UITask objects. Empty Guids from the last two sources are dropped, and the HashSet
        /// removes duplicates, so two tests that share one task yield a single id.
        /// </summary>
        private static HashSet<Guid> getApplicableTaskIds(object[] contextualObjects)
        {
            var taskIds = new HashSet<Guid>();

            foreach (var test in contextualObjects.OfType<ModelTest>())
            {
                foreach (var task in test.ExecutingTasks)
                    taskIds.Add(task.TaskId);
            }

            foreach (var taskId in contextualObjects.OfType<Guid>())
            {
                if (taskId != Guid.Empty)
                    taskIds.Add(taskId);
            }

            foreach (var task in contextualObjects.OfType<UITask>())
            {
                if (task.TaskId != Guid.Empty)
                    taskIds.Add(task.TaskId);
            }

            return taskIds;
        }

        public string SubmenuName { get; private set; }

        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public void Execute(object[] contextualObjects)
        {
            // Tasks may be provides as TaskIds (guid)
            var targetObjects = contextualObjects
                .Select(o => o is UITask t ? t.TaskId : o)
                .ToArray();

            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                targetObjects = ContextualCommandHelper.ConvertTestsToModelTests(targetObjects);

                foreach (var taskId in getApplicableTaskIds(targetObjects))
                    EventRouter.Publish(new KillTaskRequestedEvent(taskId));
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // The command is enabled when any UITask reports CanKill or any SimplifiedTest is
            // executing. Objects of other types have no effect on the result.
            return contextualObjects.Any(o => (o is UITask && ((UITask)o).CanKill) ||
                                              (o is SimplifiedTest && ((SimplifiedTest)o).IsExecuting));
        }

        public int Precedence
        {
            get { return 255; }
        }
        public Image Image
        {
            get { return ContextualCommandResources.Kill; }
        }

    }
}

/*
 * Opens a file browser on the workspace directory behind one selected project or one test that has
 * run, from the Advanced submenu. All lookups happen inside queued engine work, where the selected
 * test is swapped for its model test before the directory is resolved.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.IO;
using ModelComponent = nCrunch.Client.Model.ModelComponent;

#endregion

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class BrowseToWorkspaceCommand : IContextualCommand
    {
        #region Public methods

        public Type[] GetApplicableContextualObjectTypes() => new[]
        {
            typeof(SimplifiedTest), 
            typeof(ComponentUniqueName)
        };

        public int Precedence => 300;

        public string GetName(object[] contextualObjects, string adjective) =>
            contextualObjects.OfType<ComponentUniqueName>().Any() ? $"Browse to workspace last built for{adjective}project" : $"Browse to workspace used for{adjective}test";

        /// <summary>
        /// The ampersand marks the submenu's keyboard access key in the WinForms menu text.
        /// </summary>
        public string SubmenuName => "&Advanced";

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // Replaces the captured array, so a selected SimplifiedTest becomes the ModelTest
                // that the else branch casts to.
                contextualObjects = ContextualCommandHelper.ConvertTestsToModelTests(contextualObjects);

                var target = contextualObjects.Single();

                DirectoryPath targetPath;

                if (target is ComponentUniqueName)
                {
                    var component = ServiceLocator.Get<IModelDataStore>().GetModelComponent((ComponentUniqueName)target);
                    // Prefers the local build output and falls back to the primary one; if neither
                    // has a workspace, nothing is opened.
                    var output = component.SnapshotComponent.LocalBuildOutput ?? component.SnapshotComponent.PrimaryBuildOutput;
                    if (output?.Workspace == null)
                        return;

                    targetPath = output.Workspace.NetworkAccessibleProjectBaseDirectory;
                }
                else
                {
                    var test = (ModelTest)target;
                    // A test without execution output or a workspace path is skipped silently.
                    if (test.ExecutionOutput == null || test.ExecutionOutput.WorkspacePath == null)
                        return;

                    targetPath = test.ExecutionOutput.WorkspacePath;
                }

                ServiceLocator.Get<IExplorerLauncher>().BrowseDirectory(targetPath);
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            var selectedCount = contextualObjects.OfType<ComponentUniqueName>().Count();
            var selectedTests = contextualObjects.OfType<SimplifiedTest>();

            // Exactly one project or test is allowed in total, so selecting a project and a test
            // together, or two tests, hides the command.
            if (selectedCount + selectedTests.Count() != 1)
                return false;

            // With only a project selected the test sequence is empty, so All returns true.
            return selectedTests.All(t => t.HasRun);
        }

        public System.Drawing.Image Image => ContextualCommandResources.Browse;
        public IDictionary<string, object> GetSubmenuData() => null;

        #endregion
    }
}

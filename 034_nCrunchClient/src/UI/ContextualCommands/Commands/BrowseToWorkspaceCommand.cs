/*
 * Opens a file browser on a workspace directory. For a project, that is the workspace of its last
 * build; for a test, it is the workspace the test ran in. CanExecute allows exactly one object
 * across ComponentUniqueName and SimplifiedTest, and a test must already have run. Execute does
 * its work within the engine: it converts tests to model tests, picks the directory, and returns
 * without opening anything when the build output, execution output or workspace is missing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.Workspaces;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class BrowseToWorkspaceCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData() => null;

        public Type[] GetApplicableContextualObjectTypes() =>
            new[]
            {
                typeof(SimplifiedTest),
                typeof(ComponentUniqueName)
            };

        public string GetName(object[] contextualObjects, string adjective)
        {
            // The project wording is used whenever a ComponentUniqueName is present; otherwise the
            // test wording is used.
            if (contextualObjects.OfType<ComponentUniqueName>().Any())
                return $"Browse to workspace last built for{adjective}project";

            return $"Browse to workspace used for{adjective}test";
        }

        /// <summary>
        /// Commands sharing this SubmenuName are grouped under one parent item; the "&amp;" marks
        /// the access key in the menu text.
        /// </summary>
        public string SubmenuName => "&Advanced";

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // The conversion is what lets the else branch cast to ModelTest. Single holds
                // because CanExecute allowed exactly one object.
                contextualObjects = ContextualCommandHelper.ConvertTestsToModelTests(contextualObjects);
                object firstObject = contextualObjects.Single();

                DirectoryPath pathToOpen;
                if (firstObject is ComponentUniqueName)
                {
                    var component = ServiceLocator.Get<IModelDataStore>().GetModelComponent((ComponentUniqueName) firstObject);
                    // Local build output is preferred, with the primary build output as the
                    // fallback.
                    var buildOutput = component.SnapshotComponent.LocalBuildOutput ?? component.SnapshotComponent.PrimaryBuildOutput;

                    if (buildOutput == null || buildOutput.Workspace == null)
                        return;

                    pathToOpen = buildOutput.Workspace.NetworkAccessibleProjectBaseDirectory;
                }
                else
                {
                    var test = ((ModelTest) firstObject);

                    if (test.ExecutionOutput == null || test.ExecutionOutput.WorkspacePath == null)
                        return;

                    pathToOpen = test.ExecutionOutput.WorkspacePath;
                }

                ServiceLocator.Get<IExplorerLauncher>().BrowseDirectory(pathToOpen);
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // The two counts together must be exactly one. For example, one project plus one test
            // gives 2 and is rejected.
            if (contextualObjects.OfType<ComponentUniqueName>().Count() + contextualObjects.OfType<SimplifiedTest>().Count() != 1)
                return false;

            // All returns true on an empty sequence, so a lone ComponentUniqueName passes.
            return contextualObjects.OfType<SimplifiedTest>().All(t => t.HasRun);
        }

        /// <summary>
        /// This value is higher than that of the break commands, so this command is placed lower in
        /// the menu.
        /// </summary>
        public int Precedence => 300;

        public Image Image => ContextualCommandResources.Browse;
    }
}

/*
 * Opens a file browser on the workspace directory behind a single selected component or test. For
 * a component it uses the local build output if present, otherwise the primary one. For a test it
 * uses the test's execution output. CanExecute checks that exactly one such object is selected and
 * that any selected test has execution output. Execute repeats the null checks and returns without
 * doing anything when no workspace is known.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.Images;

namespace nCrunch.VSAddIn.UI.ContextualCommands.Commands
{
    public class BrowseToWorkspaceCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(UITest), typeof(UIComponent) };
        }

        public string GetDescription(object[] contextualObjects, string adjective)
        {
            if (contextualObjects.OfType<UIComponent>().Any())
                return string.Format(@"Browse to ", adjective);
            return string.Format(@"Browse to workspace for the selected test ", adjective);
        }

        public string SubmenuName
        {
            get { return "Debug"; }
        }

        public void Execute(object[] contextualObjects)
        {
            // Single throws unless the array holds exactly one object, so this relies on
            // CanExecute having been checked first.
            var contextObject = contextualObjects.Single();

            if (contextObject is UIComponent)
            {
                var uiComponent = (UIComponent)contextObject;

                var buildOutput = uiComponent.SnapshotComponent.LocalBuildOutput ?? uiComponent.SnapshotComponent.PrimaryBuildOutput;

                // A component with no build output, or one without a workspace, is ignored
                // silently.
                if (buildOutput == null || buildOutput.Workspace == null)
                    return;

                ServiceLocator.Get<IExplorerLauncher>().BrowseDirectory(buildOutput.Workspace.NetworkAccessibleProjectBaseDirectory);
                return;
            }

            // Any object that is not a UIComponent is assumed to be a UITest here.
            var uiTest = (UITest)contextObject;

            if (uiTest.ExecutionOutput == null)
                return;

            ServiceLocator.Get<IExplorerLauncher>().BrowseDirectory(uiTest.ExecutionOutput.WorkspacePath);
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Example: one component plus one test gives a count of 2, so the command is disabled.
            var typedObjectsInContext = contextualObjects.OfType<UIComponent>().Count() + contextualObjects.OfType<UITest>().Count();
            return typedObjectsInContext == 1 && contextualObjects.OfType<UITest>().All( t => t.ExecutionOutput != null );
        }

        public int Precedence
        {
            get { return 300; }
        }

        public Image Image
        {
            get { return UiImages.browse_to_workspace; }
        }
    }
}

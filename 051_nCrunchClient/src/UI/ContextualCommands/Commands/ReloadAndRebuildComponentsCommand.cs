/*
 * Context command that reloads and rebuilds the projects behind selected components. Inside queued
 * engine code, each ComponentUniqueName is resolved to its model component. A ProjectChangedEvent
 * marked External, carrying the project's build XML and a true flag, is then published once for
 * each distinct project file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class ReloadAndRebuildComponentsCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(ComponentUniqueName) };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            // The wording is plural only for more than one object, so zero or one object gives the
            // singular.
            return "Reload and rebuild" + adjective + StringExtensions.PluraliseWhere("component", (contextualObjects.Length > 1));
        }

        public string SubmenuName
        {
            get { return null; }
        }

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var dataStore = ServiceLocator.Get<IModelDataStore>();
                var projFilePaths = new HashSet<Common.IO.FilePath>();

                // This uses Cast rather than OfType, so any object that is not a
                // ComponentUniqueName throws InvalidCastException. The applicable types list only
                // ComponentUniqueName.
                foreach (var component in contextualObjects.Cast<ComponentUniqueName>().Select(dataStore.GetModelComponent))
                {
                    // Components that share a project file publish only once; for example, three
                    // components from two project files publish two events.
                    if (projFilePaths.Contains(component.SnapshotComponent.ProjFilePath))
                    {
                        continue;
                    }

                    projFilePaths.Add(component.SnapshotComponent.ProjFilePath);

                    EventRouter.Publish(
                        new ProjectChangedEvent(
                            component.SnapshotComponent.ProjFilePath,
                            ProjectChangeSource.External,
                            component.SnapshotComponent.BuildXml, true));
                }
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Any();
        }

        public int Precedence
        {
            get
            {
                return 40;
            }
        }
        public Image Image
        {
            get { return ContextualCommandResources.ReloadAndRebuild; }
        }
    }
}

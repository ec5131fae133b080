/*
 * Keeps one ComponentFileSystemSynchroniser per component, keyed by unique name. All of them share
 * a single CoreDocumentWindowMonitor, so open-editor state is tracked once. Add events create a
 * synchroniser and start it, and remove events stop it and drop its entry.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class FileSystemSynchroniser
    {
        private readonly IDictionary<ComponentUniqueName, ComponentFileSystemSynchroniser> _componentFiles = new Dictionary<ComponentUniqueName, ComponentFileSystemSynchroniser>();

        private readonly CoreDocumentWindowMonitor _windowMonitor;

        public FileSystemSynchroniser()
        {
            _windowMonitor = new CoreDocumentWindowMonitor();

            EventRouter.SubscribeTo<ComponentsAddedEvent>(HandleAddedComponents);
            EventRouter.SubscribeTo<ComponentRemovedEvent>(HandleRemovedComponent);
        }

        private void HandleAddedComponents(ComponentsAddedEvent e)
        {
            foreach (var component in e.Components)
            {
                // A duplicate throws before its watcher starts. Components earlier in the same
                // event that were already registered stay registered.
                if (_componentFiles.ContainsKey(component.UniqueName))
                    throw new Exception(String.Format("Already have an entry for component: {0}", component.UniqueName));

                var syncher = new ComponentFileSystemSynchroniser(_windowMonitor);
                syncher.StartWatchingFileSystemForChangesToComponent(component);
                _componentFiles.Add(component.UniqueName, syncher);
            }
        }

        private void HandleRemovedComponent(ComponentRemovedEvent e)
        {
            // The indexer throws if no entry exists for the name. Stopping happens before removal,
            // so the synchroniser can still unsubscribe using its own component.
            var syncher = _componentFiles[e.Component.UniqueName];
            syncher.StopWatchingFiles();
            _componentFiles.Remove(e.Component.UniqueName);
        }
    }
}

/*
 * Keeps one ComponentFileSystemSynchroniser per component, keyed by unique name, in step with the
 * component add and remove events routed through EventRouter. An add creates a synchroniser,
 * starts it watching the component's files, then stores it. A remove stops the stored watcher and
 * drops it from the map.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Synchronisation
{
	public class FileSystemSynchroniser
	{
		private readonly IDictionary<ComponentUniqueName, ComponentFileSystemSynchroniser> _synchronisersByComponentUniqueName = new Dictionary<ComponentUniqueName, ComponentFileSystemSynchroniser>();

		public FileSystemSynchroniser()
		{
			EventRouter.SubscribeTo<Core.Events.ComponentsAddedEvent>(componentAdded);
			EventRouter.SubscribeTo<Core.Events.ComponentRemovedEvent>(componentRemoved);
		}

		private void componentAdded(Core.Events.ComponentsAddedEvent addedEvent)
		{
			foreach (var component in addedEvent.Components)
				componentAdded(component);
		}

		private void componentRemoved(Core.Events.ComponentRemovedEvent removedEvent)
		{
			// Removing a component that was never added, or was already removed, is ignored.
			if (!_synchronisersByComponentUniqueName.ContainsKey(removedEvent.Component.UniqueName))
				return;

			// Watching is stopped before the entry is dropped, because after removal this map no
			// longer references the synchroniser.
			_synchronisersByComponentUniqueName[removedEvent.Component.UniqueName].StopWatchingFiles();
			_synchronisersByComponentUniqueName.Remove(removedEvent.Component.UniqueName);
		}

		private void componentAdded(SnapshotComponent component)
		{
			// A second add for the same unique name throws before anything is created, so the
			// existing watcher stays in the map.
			if (_synchronisersByComponentUniqueName.ContainsKey(component.UniqueName))
				throw new Exception($"Component {component.UniqueName} has already been added to the synchroniser - duplicate Add events exist for this component");

			var synchroniser = new ComponentFileSystemSynchroniser();
			synchroniser.StartWatchingFileSystemForChangesToComponent(component);
			_synchronisersByComponentUniqueName.Add(component.UniqueName, synchroniser);
		}
	}
}

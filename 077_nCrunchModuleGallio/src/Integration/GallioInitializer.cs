/*
 * Starts the Gallio runtime unless Gallio reports it is already initialised, checking under a
 * static lock. Plugin directories are gathered into a list: the directory holding this assembly,
 * plus an Xunit subfolder and the directories returned beneath it when that folder exists.
 * Duplicates are removed before each directory is passed to RuntimeSetup. The runtime is then
 * bootstrapped with a GallioLogger, all inside a tracked performance activity.
 */
using System.Collections.Generic;
using System.Linq;
using Gallio.Runtime;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Settings;

namespace nCrunch.Module.Gallio.Integration
{
    class GallioInitializer
    {
        /// <summary>
        /// The lock is static so that callers on different instances still serialise around the
        /// IsInitialized check and cannot both bootstrap.
        /// </summary>
        private static readonly object _initialisationLockHandle = new object();
        private IList<DirectoryPath> _pluginDirectories;

        public void InitialiseGallioIfNecessary()
        {
            lock (_initialisationLockHandle)
            {
                if (RuntimeAccessor.IsInitialized)
                    return;

                PerfTracker.TryTrackActivity("Initialise Gallio", () =>
                {
                    // The list is rebuilt on every initialisation, so directories from an earlier
                    // attempt are not carried over.
                    _pluginDirectories = new List<DirectoryPath>();

                    var assemblyDirectory = GetType().Assembly.GetLocationOnDisk(true).Directory;

                    addPluginDirectory(assemblyDirectory);
                    addDirectoryWithSubdirectories(assemblyDirectory.GetDirectory("Xunit"));

                    RuntimeSetup setup = new RuntimeSetup();

                    _pluginDirectories.Distinct().Do(d => setup.AddPluginDirectory(d.AbsolutePath));

                    RuntimeBootstrap.Initialize(setup, new GallioLogger());
                });
            }
        }

        private void addDirectoryWithSubdirectories(DirectoryPath directoryToAdd)
        {
            // A missing Xunit folder is skipped silently, leaving only the assembly directory.
            if (!directoryToAdd.Exists())
                return;

            addPluginDirectory(directoryToAdd);
            directoryToAdd.GetAllDirectories("*.*").Do(addPluginDirectory);
        }

        private void addPluginDirectory(DirectoryPath directory)
        {
            Logger.LogLine("Adding gallio plugin directory: " + directory);
            _pluginDirectories.Add(directory);
        }
    }
}

/*
 * Saves the solution's test model to a per-solution .ncresults file in the cache directory when
 * the system is disabled, and restores it once all projects are synchronised. The event
 * subscriptions made in the constructor drive both paths. The persistenceEnabled flag links them,
 * so a save happens only after a load has run, and at most once per load. The file holds, in
 * order, a format version, component state, the tests, and code coverage keyed through a test name
 * index. Reading must consume the same sequence that was written, because nothing in the stream
 * marks where one section ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.InitialisationEvents;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.Persistence
{
    public class PersistentStateManager
    {
        /// <summary>
        /// Written as the first int of the file. A load that finds any other value abandons the
        /// file without reading further, so raise this whenever the layout written below changes.
        /// </summary>
        public const int FileFormatVersion = 51;

        /// <summary>
        /// Set when a load is attempted and cleared by the first save, so a save without a
        /// preceding load writes nothing and a second save does nothing.
        /// </summary>
        private bool persistenceEnabled;

        #region Construction

        public PersistentStateManager()
        {
            EventRouter.SubscribeTo<AllProjectsSynchronisedEvent>(HandleAllProjectsSynchronisedEvent);
            EventRouter.SubscribeTo<SystemDisabledEvent>(HandleSystemDisabledEvent);
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Builds the whole file in memory and only then opens the target with FileMode.Create,
        /// which truncates it; an exception while serialising therefore leaves the previous file
        /// untouched.
        /// </summary>
        private void PerformSavingPersistence()
        {
            if (!persistenceEnabled)
                return;
            // Cleared before anything can fail, so even an aborted save is not repeated until the
            // next load re-arms it.
            persistenceEnabled = false;

            var cacheStorageDirectoryPath = ServiceLocator.Get<ISnapshot>().CacheStorageDirectoryPath;

            var filePath = GetStorageFilePath(cacheStorageDirectoryPath);
            if (filePath == null)
                return;

            cacheStorageDirectoryPath.EnsureExists();

            // The runtime stops background threads when the process exits. Making this thread
            // foreground for the duration keeps the process alive until the write finishes, and
            // the finally block restores the caller's setting.
            var oldBackground = Thread.CurrentThread.IsBackground;

            Thread.CurrentThread.IsBackground = false;

            try
            {
                // Tests without an entry location are left out, because
                // PersistentTest.CreateFromModelTest dereferences it.
                var tests = ServiceLocator.Get<IModelDataStore>()
                    .AllTests
                    .Where(e => e.EntryLocation != null)
                    .ToArray();

                using (var memoryStream = new MemoryStream())
                using (var writer = new BinaryWriter(memoryStream, Encoding.Unicode))
                {
                    writer.Write(FileFormatVersion);
                    WriteComponentState(writer);

                    writer.Write(tests.Length);

                    foreach (var test in tests)
                    {
                        var persistedTest = PersistentTest.CreateFromModelTest(test);
                        persistedTest.WriteToStream(writer, cacheStorageDirectoryPath);
                    }
                    // Passes the count of every test in the store, which sizes the test name
                    // index; it can exceed tests.Length when some tests lack an entry location.
                    WriteCodeCoverage(writer, ServiceLocator.Get<IModelDataStore>().AllTests.Count);

                    memoryStream.Seek(0, SeekOrigin.Begin);

                    using (var fileStream = filePath.OpenWithLockWait(FileMode.Create, FileAccess.Write, FileShare.None, 5))
                        memoryStream.WriteTo(fileStream);
                }
            }
            finally
            {
                Thread.CurrentThread.IsBackground = oldBackground;
            }
        }

        /// <summary>
        /// Serialises one PersistentComponentState per component as a list; ReadComponentState
        /// reads it back with a serializer of the same type.
        /// </summary>
        private void WriteComponentState(BinaryWriter writer)
        {
            var allComponents = ServiceLocator.Get<IModelDataStore>().GetAllComponents();

            new BinarySerializer(typeof(PersistentComponentState))
                .SerializeList(writer, allComponents.Select(e => new PersistentComponentState(e)).ToArray());
        }

        /// <summary>
        /// Coverage is extracted into a separate buffer first because extraction fills
        /// testNameIndex, and the index must precede the coverage that refers to it but is complete
        /// only after every component is processed. BinaryWriter.Write(byte[]) adds no length
        /// prefix, so the buffered bytes, starting with the component count, follow the index
        /// directly, matching the reads in LoadPersistedCodeCoverage.
        /// </summary>
        private void WriteCodeCoverage(BinaryWriter writer, int testCount)
        {
            writer.Write(testCount);

            var bufferStream = new MemoryStream();
            var bufferWriter = new BinaryWriter(bufferStream, Encoding.Unicode);
            var testNameIndex = new TestNameIndex(testCount);

            var allComponents = ServiceLocator.Get<IModelDataStore>().GetAllComponents();

            bufferWriter.Write(allComponents.Count);

            foreach (var component in allComponents)
            {
                var extractedComponentCoverage = ExtractedComponentCoverage.ExtractFromComponent(component, testNameIndex);
                extractedComponentCoverage.SaveToWriter(bufferWriter);
            }

            testNameIndex.Write(writer);
            writer.Write(bufferStream.ToArray());
        }

        /// <summary>
        /// Reads the section written by WriteCodeCoverage. Each component's coverage is read even
        /// when that component no longer exists, so the reader stays positioned at the next record;
        /// only matching components are infused.
        /// </summary>
        private void LoadPersistedCodeCoverage(BinaryReader reader, IDictionary<ComponentUniqueName, ModelComponent> components, IEnumerable<ModelTest> tests)
        {
            var testCount = reader.ReadInt32();

            var testNameIndex = TestNameIndex.Read(reader, testCount);

            var componentCount = reader.ReadInt32();
            for (var idx = 0; idx < componentCount; idx++)
            {
                EventRouter.Publish(new InitialisationStatusUpdateEvent("Infusing code coverage data (" + idx.AsPercentageOf(componentCount) + "%)"));

                var coverage = ExtractedComponentCoverage.LoadFromReader(reader, testNameIndex);
                var component = components.TryGet(coverage.ComponentUniqueName);
                if (component != null)
                    coverage.InfuseComponentWithCoverage(component, tests);
            }
        }

        /// <summary>
        /// Returns null when no solution is loaded, which turns both load and save into no-ops. For
        /// a solution file App.sln the result is App.ncresults in the cache directory.
        /// </summary>
        private static FilePath GetStorageFilePath(DirectoryPath cacheStorageDirectoryPath)
        {
            var solutionFilePath = ServiceLocator.Get<ISnapshot>().SolutionFilePath;
            if (solutionFilePath == null)
                return null;

            return FilePath.FromDirectory(cacheStorageDirectoryPath, solutionFilePath.GetExtensionlessFileName() + ".ncresults");
        }

        /// <summary>
        /// Same file name as GetStorageFilePath, but placed beside the solution file rather than in
        /// the cache directory.
        /// </summary>
        private static FilePath GetOldStorageFilePath()
        {
            var solutionFilePath = ServiceLocator.Get<ISnapshot>().SolutionFilePath;
            if (solutionFilePath == null)
                return null;

            return FilePath.FromDirectory(((DiskPath)solutionFilePath).Directory, solutionFilePath.GetExtensionlessFileName() + ".ncresults");
        }

        /// <summary>
        /// Load errors are handled inside DoWithErrorHandling, so the status update and the delayed
        /// InitialisationCompletedEvent are issued whether or not the load succeeded.
        /// </summary>
        private void LoadPersistenceData()
        {
            ErrorHandler.DoWithErrorHandling(LoadPersistenceDataInternal);

            EventRouter.Publish(new InitialisationStatusUpdateEvent("Restoring previous test results"));

            ScheduleInitialisationCompletedEvent();
        }

        private void LoadPersistenceDataInternal()
        {
            // Armed before any early exit, so the next disable saves even when there was no file
            // to load.
            persistenceEnabled = true;

            var cacheStorageDirectoryPath = ServiceLocator.Get<ISnapshot>().CacheStorageDirectoryPath;

            var filePath = GetStorageFilePath(cacheStorageDirectoryPath);
            if (filePath == null)
                return;

            CleanupObsoletePersistentState();

            if (!filePath.Exists())
                return;

            EventRouter.Publish(new InitialisationStatusUpdateEvent("Loading cached data"));

            var dataStore = ServiceLocator.Get<IModelDataStore>();

            // ToDictionary throws on a duplicate key, so component unique names must be distinct.
            var componentLookupByName = dataStore.GetAllComponents().ToDictionary(e => e.SnapshotComponent.UniqueName);

            // A code member can appear under more than one component; Distinct by Id keeps the
            // following ToDictionary from throwing on duplicate keys.
            var allCodeMembers = componentLookupByName
                .Values
                .SelectMany(e => e.CodeMembers)
                .Distinct(new LambdaComparer<ModelCodeMember>(e => e.Id));

            var codeMemberLookupById = allCodeMembers.ToDictionary(e => e.Id);

            try
            {
                // The file is copied whole into memory, so the read lock is released before the
                // slower parsing starts.
                var memory = new MemoryStream();

                using (var stream = filePath.OpenWithLockWait(FileMode.Open, FileAccess.Read, FileShare.Read, 5))
                {
                    stream.CopyTo(memory);
                    memory.Seek(0, SeekOrigin.Begin);
                }

                using (var reader = new BinaryReader(memory, Encoding.Unicode))
                {
                    var version = reader.ReadInt32();
                    // A file of another format version is ignored rather than migrated, and the
                    // next save overwrites it. Returning here also skips storage maintenance and
                    // CodeCoverageNeedsUpdatingEvent.
                    if (version != FileFormatVersion)
                        return;

                    EventRouter.Publish(new InitialisationStatusUpdateEvent("Restoring previous test results"));

                    ReadComponentState(reader, componentLookupByName);

                    EventRouter.Publish(new InitialisationStatusUpdateEvent("Restoring previous test runs"));

                    var tests = ReadPersistentTests(reader, componentLookupByName, codeMemberLookupById, cacheStorageDirectoryPath);
                    // Tests must be in the data store before coverage is infused, since coverage
                    // is matched against dataStore.AllTests.
                    dataStore.LoadTestData(tests);

                    LoadPersistedCodeCoverage(reader, componentLookupByName, dataStore.AllTests);

                    EventRouter.Publish(new PersistentStateLoadedEvent());

                    EventRouter.Publish(new ComponentDataUpdatedEvent(componentLookupByName.Values.ToArray(), new ModelComponent[0], new ModelComponent[0]));
                    EventRouter.Publish(new TestDataUpdatedEvent(null, tests.ToArray(), null));

                    // Line-level coverage is rebuilt from the restored tests and components, with
                    // progress reported through LogCoverageProcessingLinePiping.
                    ServiceLocator.Get<ICodeCoverageMerger>()
                        .PopulateTestCoveredLines(tests, componentLookupByName.Values, LogCoverageProcessingLinePiping);
                }

                PerformStorageMaintainance(dataStore.AllTests, cacheStorageDirectoryPath);

                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
            catch (IOException exception)
            {
                // Only IOException is handled here; any other exception propagates to
                // DoWithErrorHandling in LoadPersistenceData.
                ServiceLocator.Get<IErrorHandler>().LogException(exception);
            }
        }

        /// <summary>
        /// Applies saved state to components that still exist, matched by unique name; entries for
        /// unknown components are skipped.
        /// </summary>
        private void ReadComponentState(BinaryReader reader, IDictionary<ComponentUniqueName, ModelComponent> componentLookupByName)
        {
            var components = new BinarySerializer(typeof(PersistentComponentState))
                .DeserializeList<PersistentComponentState>(reader);

            foreach (var component in components)
            {
                var modelComponent = componentLookupByName.TryGet(component.ComponentUniqueName);
                if (modelComponent != null)
                    component.ApplyTo(modelComponent.State);
            }
        }

        /// <summary>
        /// Deletes every .ncstorage file in the ncresults subdirectory that no loaded test's trace
        /// output refers to. Failed deletes are ignored, so a locked file simply survives until a
        /// later load.
        /// </summary>
        private void PerformStorageMaintainance(IEnumerable<ModelTest> tests, DirectoryPath cacheStorageDirectoryPath)
        {
            var persistentResultsStorageDirectory = DirectoryPath.FromDirectory(cacheStorageDirectoryPath, "ncresults");
            if (!persistentResultsStorageDirectory.Exists())
                return;

            var knownStorageFiles = tests
                .Where(t => t.ExecutionOutput != null && t.ExecutionOutput.TraceOutput.StorageFilePath != null)
                .Select(e => e.ExecutionOutput.TraceOutput.StorageFilePath).ToHashSet();

            foreach (var file in persistentResultsStorageDirectory.GetAllFiles("*.ncstorage"))
            {
                if (!knownStorageFiles.Contains(file))
                {
                    try
                    {
                        file.Delete(false);
                    }
                    catch
                    {
                        // Suppress errors here, this is just a cleanup operation
                    }
                }
            }
        }

        /// <summary>
        /// Removes an .ncresults file found beside the solution file. A failed delete is logged and
        /// loading continues.
        /// </summary>
        private void CleanupObsoletePersistentState()
        {
            var oldStoragePath = GetOldStorageFilePath();
            if (oldStoragePath == null)
                return;

            if (!oldStoragePath.Exists())
                return;

            try
            {
                oldStoragePath.Delete(false);
            }
            catch (Exception exception)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(exception);
                return;
            }
        }

        /// <summary>
        /// Reads the count and then that many tests. Every record is read even when ToModelTest
        /// rejects it, which keeps the stream aligned. With a count of 3 where one test's component
        /// is gone, all three records are consumed and two tests are returned.
        /// </summary>
        private static IList<ModelTest> ReadPersistentTests(
            BinaryReader reader, 
            IDictionary<ComponentUniqueName, ModelComponent> knownComponents, 
            IDictionary<MemberId, ModelCodeMember> knownMembers,
            DirectoryPath storageDirectory)
        {
            var tests = new List<ModelTest>();

            for (var totalTests = reader.ReadInt32(); totalTests > 0; totalTests--)
            {
                var persistentTest = PersistentTest.Read(reader, storageDirectory);

                var modelTest = persistentTest.ToModelTest(knownComponents, knownMembers);
                if (modelTest != null)
                    tests.Add(modelTest);
            }

            return tests;
        }

        #endregion
        #region Event handlers

        private void HandleAllProjectsSynchronisedEvent(AllProjectsSynchronisedEvent e)
        {
            LoadPersistenceData();
        }

        private void HandleSystemDisabledEvent(SystemDisabledEvent e)
        {
            PerformSavingPersistence();
        }

        #endregion

        /// <summary>
        /// Publishes InitialisationCompletedEvent through a timer after 1000 ms rather than
        /// immediately.
        /// </summary>
        private static void ScheduleInitialisationCompletedEvent()
        {
            ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(new TimeSpan(0, 0, 0, 0, 1000), SendInitialisationCompletedEvent, false);
        }

        private static void SendInitialisationCompletedEvent()
        {
            EventRouter.Publish(new InitialisationCompletedEvent());
        }

        private static void LogCoverageProcessingLinePiping(string message)
        {
            EventRouter.Publish(new InitialisationStatusUpdateEvent("Line coverage processing: " + message + "%"));
        }
    }
}

/*
 * Persists the client model between sessions as two files in the snapshot's cache storage
 * directory, both named after the solution. Loading starts only when an EngineEnabledEvent
 * arrives: it removes a legacy cache file next to the solution, then queues a
 * LoadModelDataInitTask whose callback stores ModelData and queues coverage indexing. SaveData
 * packs the coverage database section by section, then writes the primary file (format version,
 * total initialisation ticks, serialized model, trailing hash) and then the secondary
 * execution-time file. Load and save both do nothing when the snapshot has no solution file path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Initialisation;
using nCrunch.Client.ProgressReporting;
using nCrunch.Core;

namespace nCrunch.Client.Model.Persistence
{
    public class ClientModelPersister : IClientModelPersister
    {
        /// <summary>
        /// Written as the first int of the primary file, compared by verifySavedData, and passed to
        /// the load task along with the secondary version.
        /// </summary>
        public const int PrimaryCacheFileFormatVersion = 135;
        public const int SecondaryCacheFileFormatVersion = 4;

        public ClientModelPersister()
        {
            // Nothing is read at construction; ModelData stays null until this event triggers a
            // load and the queued task reports a non-null result.
            EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled);
        }

        private void engineEnabled(EngineEnabledEvent e)
        {
            loadData();
        }

        public PersistentModelData ModelData { get; private set; }

        public void SaveData(PersistentModelData modelData, int progressReporterBufferTime = 200)
        {
            var progressActivityGuid = Guid.NewGuid();
            var progressReporter = new ProgressReporter(ProgressActivityType.Critical, progressActivityGuid, "Shutting down engine", progressReporterBufferTime);
            try
            {
                var storageDir = ServiceLocator.Get<ISnapshot>().CacheStorageDirectoryPath;
                var cacheFilePath = getPrimaryCacheFilePath(storageDir);

                // With no solution file path there is nowhere to save, and the outer finally still
                // completes the progress reporter.
                if (cacheFilePath == null)
                    return;

                storageDir.EnsureExists();

                // A background thread does not keep the process alive, so the thread is made
                // foreground while the files are written; the finally restores the old flag even
                // if writing throws.
                var oldThread = Thread.CurrentThread.IsBackground;
                Thread.CurrentThread.IsBackground = false;
                try
                {
                    using (var packingTask = progressReporter.BeginTask("Packing coverage data", ProgressTaskReportingStyle.Percentage))
                    {
                        var modelCodeMembers = modelData.Components.SelectMany(c => c.CodeMembers).ToArray();
                        // One section per 25 tests plus one, so there is always at least one: 0
                        // tests gives 1 section, 60 tests gives 3.
                        var sectionCount = modelData.Tests.Length / 25 + 1;
                        modelData.CoverageDatabase.BeginPacking(sectionCount, modelData.Tests, modelCodeMembers, modelData.Components.Select(c => c.UniqueName).ToArray());
                        for (var i = 0; i < sectionCount; i++)
                        {
                            packingTask.SetAllProgress(i, sectionCount, 1);
                            modelData.CoverageDatabase.PackSection(i);
                        }
                    }

                    // The primary file is written before the secondary one, and each gets its own
                    // progress task.
                    writePrimaryCacheFile(modelData, storageDir, cacheFilePath, progressReporter.BeginTask("Writing primary cache file", ProgressTaskReportingStyle.Percentage));
                    writeSecondaryExecutionTimeCacheFile(modelData, storageDir, getSecondaryCacheFilePath(storageDir), progressReporter.BeginTask("Writing secondary cache file"));
                }
                finally
                {
                    Thread.CurrentThread.IsBackground = oldThread;
                }
            }
            finally
            {
                progressReporter.Complete();
            }
        }

        private void writePrimaryCacheFile(PersistentModelData modelData, DirectoryPath storageDir, FilePath cacheFilePath, ProgressTask task)
        {
            // Size guess used when no previous file exists; otherwise the previous file's size is
            // used.
            var cacheFileSize = 100000000L;

            if (cacheFilePath.Exists())
                cacheFileSize = cacheFilePath.GetSize();

            // Sizes the in-memory buffer at 1.2 times the previous file, so a 50,000,000-byte file
            // gives 60,000,000; the cast below clamps the result to int.MaxValue.
            var expectedSize = (long)(cacheFileSize * 1.2);

            task.SetAllProgress(0, 100);
            // Progress is measured against the previous file size, so the percentage is an
            // estimate.
            using (var stream = new ProgressReportingStream(new BufferStream((int)(expectedSize > int.MaxValue ? int.MaxValue : expectedSize)), task, cacheFileSize))
            {
                var writer = new BufferWriter(stream);
                
                writer.Write(PrimaryCacheFileFormatVersion);
                writer.Write(ServiceLocator.Get<IInitialisationQueue>().TotalInitialisationTime.Ticks);

                var primarySerializer = CreatePrimarySerializer();
                primarySerializer.Serialize(new ModelPersistenceSerializationContext(primarySerializer, writer, storageDir), modelData, typeof(PersistentModelData));

                // A hash of every byte written so far goes last, as the trailer
                // PersistentModelChecksumValidator recomputes over all but the final 8 bytes.
                var uncompressedHash = stream.Hash(stream.Length).Value;
                writer.Write(uncompressedHash);
                stream.Seek(0, SeekOrigin.Begin);

                // The file is opened only after the whole content is built in memory, so a
                // serialization failure leaves the existing file untouched; FileMode.Create
                // truncates it.
                using (var fs = cacheFilePath.OpenWithLockWait(FileMode.Create, FileAccess.Write, FileShare.None, 15))
                    stream.WriteTo(fs);
            }

            task.Complete();
        }

        private void writeSecondaryExecutionTimeCacheFile(PersistentModelData modelData, DirectoryPath storageDir, FilePath cacheFilePath, ProgressTask task)
        {
            task.SetAllProgress(0, 1);

            using (var stream = new BufferStream(16384))
            {
                var writer = new BufferWriter(stream);

                writer.Write(SecondaryCacheFileFormatVersion);

                // Only tests that have run are stored, and their count is written before the
                // records so a reader knows how many follow.
                var testsWithExecutionTime = modelData.Tests.Where(t => t.HasRun).ToArray();

                var serializer = createSecondarySerializer();

                writer.Write(testsWithExecutionTime.Length);
                // Each record holds the test name, component unique name, nullable execution time
                // and test framework name, in that order.
                foreach (var test in testsWithExecutionTime)
                {
                    serializer.Serialize(writer, test.TestName, typeof(TestName));
                    serializer.Serialize(writer, test.ModelComponent.UniqueName, typeof(ComponentUniqueName));
                    writer.Write((TimeSpan?)test.ExecutionOutput.ExecutionTime);
                    writer.Write(test.DiscoveryData.TestFrameworkName);
                }

                // As in the primary file, a hash of everything written so far is appended as the
                // last value.
                var hash = new FNV64(2166136261ul);
                hash.AddToHash(stream.ToArray());
                writer.Write(hash.Value);
                stream.Seek(0, SeekOrigin.Begin);

                using (var fs = cacheFilePath.OpenWithLockWait(FileMode.Create, FileAccess.Write, FileShare.None, 15))
                    stream.WriteTo(fs);
            }

            task.Complete();
        }

        /// <summary>
        /// Reads a primary cache file back and deserializes it, launching a debugger if it is under
        /// 12 bytes, fails the checksum or has another format version; every exception is
        /// swallowed, so the method does not throw.
        /// </summary>
        public void verifySavedData(FilePath cacheFilePath, DirectoryPath storageDir)
        {
            try
            {
                var memoryStream = new BufferStream(16384);
                using (var fs = cacheFilePath.OpenWithLockWait(FileMode.Open, FileAccess.Read, FileShare.Read, 5))
                    fs.CopyTo(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);

                if (memoryStream.Length < 12)
                    Debugger.Launch();

                if (!PersistentModelChecksumValidator.IsChecksumValid(memoryStream))
                    Debugger.Launch();

                var reader = new BufferReader(memoryStream);

                if (reader.ReadInt32() != PrimaryCacheFileFormatVersion)
                    Debugger.Launch();

                var serializer = CreatePrimarySerializer();
                serializer.Deserialize(new ModelPersistenceDeserializationContext(serializer, reader, storageDir), typeof(PersistentModelData));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The primary and secondary files live in the storage directory and share the solution's
        /// extensionless file name; each path is null when there is no solution path.
        /// </summary>
        private static FilePath getPrimaryCacheFilePath(DirectoryPath storageDir)
        {
            var projectFilePath = ServiceLocator.Get<ISnapshot>().SolutionFilePath;
            if (projectFilePath == null)
                return null;

            return FilePath.FromDirectory(storageDir, projectFilePath.GetExtensionlessFileName() + ".crunchsolution.cache");
        }

        private static FilePath getSecondaryCacheFilePath(DirectoryPath storageDir)
        {
            var projectFilePath = ServiceLocator.Get<ISnapshot>().SolutionFilePath;
            if (projectFilePath == null)
                return null;

            return FilePath.FromDirectory(storageDir, projectFilePath.GetExtensionlessFileName() + ".executiontimes.cache");
        }

        /// <summary>
        /// The legacy location uses the primary file name but puts the file beside the solution
        /// file instead of in the storage directory.
        /// </summary>
        private static FilePath getLegacyCacheFilePath()
        {
            var projectFilePath = ServiceLocator.Get<ISnapshot>().SolutionFilePath;
            if (projectFilePath == null)
                return null;

            return FilePath.FromDirectory(projectFilePath.Directory, projectFilePath.GetExtensionlessFileName() + ".crunchsolution.cache");
        }

        private void loadData()
        {
            var storageDir = ServiceLocator.Get<ISnapshot>().CacheStorageDirectoryPath;
            var cacheFilePath = getPrimaryCacheFilePath(storageDir);

            if (cacheFilePath == null)
                return;

            // The legacy file is removed before the load task is queued.
            ensureLegacyCacheFileIsRemoved();

            // Loading runs later on the initialisation queue, and modelLoadCompleted receives the
            // result.
            var modelLoadTask = new LoadModelDataInitTask(CreatePrimarySerializer(), createSecondarySerializer(), storageDir, cacheFilePath, getSecondaryCacheFilePath(storageDir), PrimaryCacheFileFormatVersion, SecondaryCacheFileFormatVersion, modelLoadCompleted);
            ServiceLocator.Get<IInitialisationQueue>().AddTask(modelLoadTask);
        }

        private void modelLoadCompleted(PersistentModelData persistentModelData)
        {
            // A null result means nothing usable was loaded, so ModelData keeps its previous value
            // and no indexing is queued.
            if (persistentModelData == null)
                return;

            var task = new IndexMethodCoverageDataInitTask(persistentModelData.Components, persistentModelData.Tests);
            ServiceLocator.Get<IInitialisationQueue>().AddTask(task);

            ModelData = persistentModelData;
        }

        /// <summary>
        /// Save, verify and load all get their primary serializer here, so writer and reader share
        /// the root type and CacheTableFirstId setting.
        /// </summary>
        public BinarySerializer CreatePrimarySerializer()
        {
            return new BinarySerializer(typeof(PersistentModelData)) { CacheTableFirstId = 0 };
        }

        private BinarySerializer createSecondarySerializer()
        {
            return new BinarySerializer(typeof(TestName), typeof(ComponentUniqueName));
        }

        /// <summary>
        /// A failed deletion is logged and not rethrown, so loading continues.
        /// </summary>
        private void ensureLegacyCacheFileIsRemoved()
        {
            var legacyFilePath = getLegacyCacheFilePath();

            if (legacyFilePath == null)
                return;

            if (legacyFilePath.Exists())
            {
                try
                {
                    legacyFilePath.Delete();
                }
                catch (Exception exception)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(exception);
                }
            }
        }
    }
}

/*
 * Loads the persisted model at startup, trying the primary cache file first and falling back to
 * the secondary one, then passes the loaded model to the completion action. The primary file holds
 * a 4-byte format version and an 8-byte expected read time ahead of the serialized model and is
 * checksum-checked whole; after deserialising it queues one unpack task per packed coverage
 * section and deletes stored text files no test refers to. The secondary file yields only
 * components and tests with a timing hint, with an empty coverage database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.ProgressReporting;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.Core;

namespace nCrunch.Client.Initialisation
{
	public class LoadModelDataInitTask : InitQueueTask
	{
		private BinarySerializer _primarySerializer;
		private BinarySerializer _secondarySerializer;
		private DirectoryPath _storageDir;
		private FilePath _primaryCacheFilePath;
		private FilePath _secondaryCacheFilePath;
		private int _primaryFileFormatVersion;
		private int _secondaryFileFormatVersion;
		private Action<PersistentModelData> _completionAction;
		private PersistentModelData _persistentModelData;
		private ProgressTask _task;

		public LoadModelDataInitTask(
			BinarySerializer primarySerializer, BinarySerializer secondarySerializer,
			DirectoryPath storageDir, FilePath primaryCacheFilePath, FilePath secondaryCacheFilePath,
			int primaryFileFormatVersion, int secondaryFileFormatVersion,
			Action<PersistentModelData> completionAction)
		{
			_completionAction = completionAction;
			_primaryFileFormatVersion = primaryFileFormatVersion;
			_secondaryFileFormatVersion = secondaryFileFormatVersion;
			_primaryCacheFilePath = primaryCacheFilePath;
			_secondaryCacheFilePath = secondaryCacheFilePath;
			_storageDir = storageDir;
			_primarySerializer = primarySerializer;
			_secondarySerializer = secondarySerializer;
		}

		public override InitQueueTaskGroup CreateGroup(ProgressReporter reporter)
		{
			// Creates the progress task this instance later renames and drives while reading, so
			// CreateGroup must run before Run, as the queue does in AddTask.
			_task = reporter.BeginTask("Reading stored data", ProgressTaskReportingStyle.Percentage, LightweightColor.Colors.White);
			_task.SetAllProgress(0, 100, 1);

			return new InitQueueTaskGroup(_task);
		}

		public override void Run()
		{
			if (!tryReadFromPrimaryCacheFile())
			{
				Logger.LogLine("Couldn't load ModelData from cache file.");
				tryReadFromSecondaryCacheFile();
			}
			_completionAction(_persistentModelData);
		}

		private bool tryReadFromPrimaryCacheFile()
		{
			try
			{
				if (!_primaryCacheFilePath.Exists())
					return false;

				BufferStream stream;
				using (var fileStream = _primaryCacheFilePath.OpenWithLockWait(FileMode.Open, FileAccess.Read, FileShare.Read, 5))
				{
					// Files shorter than 20 bytes are rejected before the version is read.
					if (fileStream.Length < 20)
						return false;

					var reader = new BinaryReader(fileStream);
					if (reader.ReadInt32() != _primaryFileFormatVersion)
						return false;

					// The header's second field is read as TimeSpan ticks and set as the
					// reporter's expected completion time.
					var expectedFileReadTimeMilliseconds = new TimeSpan(reader.ReadInt64());
					_task.ProgressReporter.ExpectedTimeToComplete = expectedFileReadTimeMilliseconds;

					// Rewinds so the buffered copy includes the header, which the checksum check
					// and the later seek past it both rely on.
					fileStream.Seek(0, SeekOrigin.Begin);

					_task.SetAllProgress(0, 100, 1);
					var stream1 = new ProgressReportingStream(fileStream, _task);
					stream = new BufferStream(fileStream.Length);
					stream1.CopyTo(stream);

					stream.Seek(0, SeekOrigin.Begin);
				}

				// A failed checksum returns false, so Run falls back to the secondary file.
				if (!PersistentModelChecksumValidator.IsChecksumValid(stream))
					return false;

				_task.Rename("Loading stored data", ProgressTaskReportingStyle.Percentage);
				_task.SetAllProgress(0, 100, 1);
				var stream2 = new ProgressReportingStream(stream, _task);
				// Skips the 12-byte header (4-byte version plus 8-byte time) to reach the
				// serialized model.
				stream2.Seek(4 + 8, SeekOrigin.Begin);

				var reader2 = new BufferReader(stream2);
				_persistentModelData = (PersistentModelData)_primarySerializer.Deserialize(new ModelPersistenceDeserializationContext(_primarySerializer, reader2, _storageDir), typeof(PersistentModelData));
				// Rebuilds each member's back-references to the tests that accessed it, skipping
				// tests with no recorded members.
				linkContentMembersToTests();

				int packedSectionCount = _persistentModelData.CoverageDatabase.PackedSectionCount;
				// These join the queue while this task is still running, so they share its
				// reporter and, by type, one unpack group.
				for (int packedSectionIndex = 0; packedSectionIndex < packedSectionCount; packedSectionIndex++)
					ServiceLocator.Get<IInitialisationQueue>().AddTask(new UnpackCoverageDataTask(_persistentModelData.CoverageDatabase, packedSectionIndex));

				_task.Rename("Cleaning up stale test data", ProgressTaskReportingStyle.Static);
				_task.SetAllProgress(0, 1, 1);
				cleanUpDerelictStoredTextFiles(_persistentModelData.Tests, _storageDir);
			}
			catch (Exception e)
			{
				// Any failure, including in deserialisation or cleanup, is logged and reported as
				// false, which triggers the secondary read.
				ServiceLocator.Get<IErrorHandler>().LogException(e);
				return false;
			}

			return true;
		}

		private void linkContentMembersToTests()
		{
			foreach (var test in _persistentModelData.Tests)
			{
				if (test.ContentMembersAccessedDuringExecution != null)
				{
					foreach (var member in test.ContentMembersAccessedDuringExecution)
					{
						member.TestsUsingThisMember.Add(test);
					}
				}
			}
		}

		private void tryReadFromSecondaryCacheFile()
		{
			if (!_secondaryCacheFilePath.Exists())
				return;

			var readStream = new BufferStream(0x4000);
			using (var fileStream = _secondaryCacheFilePath.OpenWithLockWait(FileMode.Open, FileAccess.Read, FileShare.Read, 5))
			{
				fileStream.CopyTo(readStream);
				readStream.Seek(0, SeekOrigin.Begin);
			}

			// Fewer than 12 bytes ends the fallback, leaving the model as it was.
			if (readStream.Length < 12)
				return;

			if (!PersistentModelChecksumValidator.IsChecksumValid(readStream))
				return;

			var reader = new BufferReader(readStream);
			var format = reader.ReadInt32();
			if (format != _secondaryFileFormatVersion)
				return;

			// Components are deduplicated by unique name, so tests from the same component share
			// one instance.
			var components = new Dictionary<ComponentUniqueName, ModelComponent>();
			var tests = new List<ModelTest>();

			// The count precedes the records; each record is test name, component name, nullable
			// time hint and framework name, read in that order.
			for (int i = reader.ReadInt32(); i > 0; i--)
			{
				var name = (TestName)_secondarySerializer.Deserialize(reader, typeof(TestName));
				var componentName = (ComponentUniqueName)_secondarySerializer.Deserialize(reader, typeof(ComponentUniqueName));
				var estimateExecutionTime = reader.ReadNullableTimeSpan();
				var frameworkName = reader.ReadString();

				var component = components.TryGet(componentName);
				if (component == null)
				{
					component = new ModelComponent {UniqueName = componentName};
					components[componentName] = component;
				}

				// Tests without a time hint are dropped, though their component is still kept.
				if (estimateExecutionTime != null)
				{
					var discoveryData = nCrunch.TestExecution.TestDiscoveryData.CreateForChildTest(new nCrunch.TestExecution.FrameworkTest {TestName = name, TestFrameworkName = frameworkName}, new string[0], new string[0], new string[0], new string[0], new string[0], null, false, 1u, new nCrunch.TestExecution.TestSettingOverrides());
					tests.Add(new ModelTest(name, component, discoveryData) {ExecutionTimeHint = estimateExecutionTime});
				}
			}

			// Gets an empty coverage database and a fresh Guid.
			_persistentModelData = new PersistentModelData(components.Values.ToArray(), tests.ToArray(), new CoverageDatabase(), System.Guid.NewGuid());
		}

		private void cleanUpDerelictStoredTextFiles(IEnumerable<ModelTest> allKnownTests, DirectoryPath storageDir)
		{
			DirectoryPath dir = DirectoryPath.FromDirectory(storageDir, "StoredText");

			if (!dir.Exists())
				return;

			// Trace output paths of all known tests form the keep set; any other file under
			// StoredText is deleted, with delete failures ignored.
			var validFiles = allKnownTests.Where(t => t.ExecutionOutput != null && t.ExecutionOutput.TraceOutput.StorageFilePath != null).Select(t => t.ExecutionOutput.TraceOutput.StorageFilePath).ToHashSet();

			foreach (var file in dir.GetAllFiles("*.*"))
			{
				if (!validFiles.Contains(file))
				{
					try
					{
						file.Delete();
					}
					catch
					{
					}
				}
			}
		}
	}
}

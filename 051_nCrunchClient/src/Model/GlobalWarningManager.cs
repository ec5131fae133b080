/*
 * Builds the list of global warnings from machine, runtime and settings checks, then removes any
 * warning whose Id is listed in the hidden-warnings client setting. Most checks are re-evaluated
 * on every call. The x64 GC check caches its result once it reaches the version comparison. The
 * Git check runs only when a snapshot is added and sets a flag that nothing in this class resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Common.Threading;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using nCrunch.Core.Configuration;

namespace nCrunch.Client.Model
{
	public class GlobalWarningManager : IGlobalWarningManager
	{
		/// <summary>
		/// This stays null when the 32-bit or missing-mscorlib early returns are taken, so those
		/// cases are re-checked on later calls.
		/// </summary>
		private bool? _x64GCIsBroken;
		private readonly FilePath[] _assembliesResidentInIDE;
		private bool _gitProviderPerformanceIssueExists;

		public GlobalWarningManager(FilePath[] assembliesResidentInIDE)
		{
			_assembliesResidentInIDE = assembliesResidentInIDE;
			EventRouter.SubscribeTo<SnapshotAddedEvent>(checkForGitProviderPerformanceIssue);
		}

		public IList<Warning> GetCurrentlyApplicableWarnings()
		{
			var output = new List<Warning>();

			if (CPUCoreAssignment.NumberOfProcessorCores == 1)
				output.Add(Warnings.SingleCPUIsAvailable);

			if (fusionLoggingIsEnabled())
				output.Add(Warnings.FusionLoggingIsEnabled);

			if (x64GCIsBroken())
				output.Add(Warnings.X64GCBroken);

			if (_gitProviderPerformanceIssueExists)
				output.Add(Warnings.MicrosoftGitProviderPerformanceIssue);

			if (loggingIsImpactingPerformance())
				output.Add(Warnings.LoggingIsImpactingPerformance);

			if (rdiStringRestrictionsAreInPlace())
				output.Add(Warnings.RdiRestrictToStringIsEnabled);

			if (cpuAffinitySpanIsInvalid())
				output.Add(Warnings.CpuCoreAffinitySpanInvalid);

			// Hidden ids are strings and are compared with each warning's Id.ToString(). The
			// warnings that remain keep the order in which the checks above added them.
			var hiddenWarningIds = ServiceLocator.Get<ClientSettings>().HiddenGlobalWarnings.Get().ToHashSet();

			return output.Where(w => hiddenWarningIds.Contains(w.Id.ToString()) == false).ToList();
		}

		private bool cpuAffinitySpanIsInvalid()
		{
			var cpuCoreAffinitiser = ServiceLocator.TryGet<ICpuCoreAffinitiser>();

			// When no affinitiser is registered, the span is treated as valid.
			return cpuCoreAffinitiser != null && cpuCoreAffinitiser.CoreAffinitySpanInvalid;
		}

		private bool rdiStringRestrictionsAreInPlace()
		{
			var coreSettings = ServiceLocator.Get<CoreSettings>();
			if (coreSettings.RestrictToStringUsage.Get() == false)
				return false;

			return coreSettings.EnableRdi.Get();
		}

		private bool loggingIsImpactingPerformance()
		{
			// True when output-window logging is on at Verbose verbosity.
			return ServiceLocator.Get<ClientSettings>().LogToOutputWindow.Get() &&
			       ServiceLocator.Get<CoreSettings>().LogVerbosity.Get() == LogVerbosity.Verbose;
		}

		private void checkForGitProviderPerformanceIssue(SnapshotAddedEvent e)
		{
			// This only applies when an assembly named LibGit2Sharp is resident in the IDE, and a
			// null array counts as none.
			if (_assembliesResidentInIDE == null || !_assembliesResidentInIDE.Any(a => a.HasSameExtensionlessFileName("LibGit2Sharp")))
				return;

			var solutionDirectory = e.Snapshot.SolutionFilePath.Directory;
			// The solution directory is checked first, then its parents in reversed order. The
			// first directory containing a .git folder is used.
			var directories = solutionDirectory.GetAllParentDirectories().Reverse().ToList();
			directories.Insert(0, solutionDirectory);

			DirectoryPath gitDirPresentInDirectory = null;
			foreach (var directory in directories)
			{
				var gitDir = directory.GetDirectory(".git");
				if (gitDir.Exists())
				{
					gitDirPresentInDirectory = gitDir;
					break;
				}
			}

			if (gitDirPresentInDirectory == null)
				return;

			var gitIndexFile = gitDirPresentInDirectory.GetFile("index");
			if (!gitIndexFile.Exists())
				return;

			if (gitIndexFile.GetSize() < 500000)
				return;

			// The issue is flagged only when the snapshot's cache storage directory lies inside
			// the directory that holds the .git folder, and only after the index file was found to
			// be at least 500000 bytes.
			if (!e.Snapshot.CacheStorageDirectoryPath.IsContainedInDirectory(gitDirPresentInDirectory.Directory))
				return;

			_gitProviderPerformanceIssueExists = true;
		}

		private bool fusionLoggingIsEnabled()
		{
			var registry = ServiceLocator.Get<IRegistryWrapper>();
			return (isOne(registry.ReadStringFromLocalMachine(@"SOFTWARE\Microsoft\Fusion", "LogFailures")) ||
			        isOne(registry.ReadStringFromLocalMachine(@"SOFTWARE\Microsoft\Fusion", "ForceLog")) ||
			        isOne(registry.ReadStringFromLocalMachine(@"SOFTWARE\Microsoft\Fusion", "EnableLog")));
		}

		private bool isOne(string value)
		{
			// Accepts either the text "1" or a one-character string holding the character with
			// code 1, so both forms of the registry value count as set.
			return value == "1" || value == ((char) 1).ToString();
		}

		/// <summary>
		/// Checks for blanket GC.net bug in 4.6, which can bork anything executed underneath pinvokes or directly, including just about anything
		/// async.  MS fixed this in 4.6.1, but unfortunately plenty of users will still be affected by an unpatched runtime.  Since since
		/// it can cause serious runtime issues we need to warn against it.
		/// </summary>
		private bool x64GCIsBroken()
		{
			if (_x64GCIsBroken.HasValue)
				return _x64GCIsBroken.Value;

			//Old bug...
			if (IntPtr.Size == 4)
				return false;

			var mscorlib = AppDomainHelper.GetAssemblyByFileName(AppDomain.CurrentDomain, "mscorlib");
			if (mscorlib == null)
				return false;

			var informationalVersion = getInformationalVersion(mscorlib);

			_x64GCIsBroken = informationalVersion.Major == 4 && informationalVersion.Minor == 6 && informationalVersion.Build < 106;
			return _x64GCIsBroken.Value;
		}

		private Version getInformationalVersion(System.Reflection.Assembly assembly)
		{
			return new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion.Split('+')[0]);
		}
	}
}

using System;
using System.Collections.Generic;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Client.Synchronisation
{
	/// <summary>
	/// The opening of a solution and the rereading of its file: the projects it lists when opened
	/// are the baseline, and each change of the file is reconciled against them.
	/// </summary>
	public sealed partial class SolutionFileSynchroniser
	{
		private void solutionOpened(DteSolutionOpenedEvent e)
		{
			lock (_stateLock)
			{
				_isDisabled = false;
				_solutionReloadVersion++;
				_solutionReloadAttemptsRemaining = 0;
				_solutionFilePath = e.SolutionFilePath;
				_projectFiles = new HashSet<FilePath>(e.InitialProjectFilePaths ?? new FilePath[0]);
			}

			startWatching();
		}

		/// <summary>
		/// Runs on the timer. A file that cannot be read yet (it may be half-written) is read again
		/// later, within the retry budget.
		/// </summary>
		private void reloadSolutionFile(int solutionReloadVersion)
		{
			FilePath solutionFilePath;
			lock (_stateLock)
			{
				if (_isDisabled || solutionReloadVersion != _solutionReloadVersion)
				{
					return;
				}

				solutionFilePath = _solutionFilePath;
			}

			var solutionFile = new SolutionFile();
			try
			{
				solutionFile.LoadFile(solutionFilePath, _ideDescriptor.IdeVersion);
			}
			catch (Exception ex)
			{
				if (tryScheduleSolutionReloadRetry(solutionReloadVersion))
				{
					Logger.LogLine(LogVerbosity.Normal, "Unable to read solution file '" + solutionFilePath + "'.  The read will be retried.  " + ex);
					return;
				}

				logError("Unable to read solution file '" + solutionFilePath + "' after multiple attempts", ex);
				return;
			}

			queueProjectReconciliation(solutionFile.ProjectFiles, solutionReloadVersion);
		}
	}
}

/*
 * Expands grid-processing file expressions against the solution directory, hashes each distinct
 * resolved file through the hash cache, and passes the resulting snapshot members to the
 * completion action. Progress is shown as a fraction of expressions, then as a static step while
 * hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.ProgressReporting;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Hashing;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Initialisation
{
	public class ResolveAdditionalFilesInitTask : InitQueueTask
	{
		private string[] _additionalFilesForGridProcessing;
		private DirectoryPath _solutionDir;
		private List<SnapshotMember> _snapshotMembers;
		private Action<IList<SnapshotMember>> _completionAction;
		private ProgressTask _task;

		public ResolveAdditionalFilesInitTask(string[] additionalFilesForGridProcessing, DirectoryPath solutionDir, Action<IList<SnapshotMember>> completionAction)
		{
			_completionAction = completionAction;
			_solutionDir = solutionDir;
			_additionalFilesForGridProcessing = additionalFilesForGridProcessing;
		}

		public override InitQueueTaskGroup CreateGroup(nCrunch.Client.ProgressReporting.ProgressReporter reporter)
		{
			_task = reporter.BeginTask("Resolving additional files for grid", ProgressTaskReportingStyle.Fraction, LightweightColor.Colors.White);
			return new InitQueueTaskGroup(_task);
		}

		public override void Run()
		{
			IHashCache hashCache = ServiceLocator.Get<IHashCache>();

			List<FilePath> additionalFilesForGridProcessingResolvedToFiles = new List<FilePath>();

			for (int index = 0; index < _additionalFilesForGridProcessing.Length; index++)
			{
				// Progress is set before each expression, so with 3 expressions it shows 0/3, 1/3,
				// 2/3 and never 3/3 from this loop.
				_task.SetAllProgress(index, _additionalFilesForGridProcessing.Length, 1);
				string expression = _additionalFilesForGridProcessing[index];

				Logger.LogLine("Resolving snapshot members from expression: {0}", expression);
				IList<FilePath> resolvedFiles = _solutionDir.ResolveFilesUsingExpression(expression);
				Logger.LogLine("Resolved {0} files", resolvedFiles.Count);

				// Overlapping expressions can yield the same file more than once; the Distinct
				// below keeps one member per file by FilePath equality.
				additionalFilesForGridProcessingResolvedToFiles.AddRange(resolvedFiles);
			}

		    _task.Rename("Resolving additional solution files", ProgressTaskReportingStyle.Static);
			_snapshotMembers = new List<SnapshotMember>();
			foreach (var file in additionalFilesForGridProcessingResolvedToFiles.Distinct())
				_snapshotMembers.Add(new SnapshotMember(file, hashCache.GetHashForFile(file)));

			// An empty expression list still calls the completion action, with an empty list.
			_completionAction(_snapshotMembers);
		}
	}
}

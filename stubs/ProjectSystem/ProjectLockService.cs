// STAND-IN for Visual Studio's project system (CPS): the project lock. Readers share it and a writer would hold it
// alone; the MSBuild project is reached only through the lock, as CPS requires.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Build.Evaluation;

namespace Microsoft.VisualStudio.ProjectSystem
{
	public interface IProjectLockService
	{
		/// <summary>
		/// Hides the locks the calling context holds until disposed.
		/// </summary>
		IDisposable HideLocks();

		Task<T> ReadLockAsync<T>(Func<ProjectLockReleaser, Task<T>> work);
		Task ReadLockAsync(Func<ProjectLockReleaser, Task> work);
	}

	/// <summary>
	/// The access a held lock gives to the projects.
	/// </summary>
	public struct ProjectLockReleaser
	{
		public Task<Project> GetProjectAsync(ConfiguredProject configuredProject)
		{
			return Task.FromResult(((LoadedProject)configuredProject).Project);
		}
	}

	public class ProjectLockService : IProjectLockService
	{
		private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		/// <summary>
		/// This lock is not tied to the calling context, so there is nothing to hide.
		/// </summary>
		public IDisposable HideLocks()
		{
			return new HiddenLocks();
		}

		public async Task<T> ReadLockAsync<T>(Func<ProjectLockReleaser, Task<T>> work)
		{
			// The work runs on a pool thread, which holds the read lock until the work has finished.
			return await Task.Run(() =>
			{
				_lock.EnterReadLock();
				try
				{
					return work(new ProjectLockReleaser()).GetAwaiter().GetResult();
				}
				finally
				{
					_lock.ExitReadLock();
				}
			}).ConfigureAwait(false);
		}

		public Task ReadLockAsync(Func<ProjectLockReleaser, Task> work)
		{
			return ReadLockAsync(async access =>
			{
				await work(access).ConfigureAwait(false);
				return true;
			});
		}

		private class HiddenLocks : IDisposable
		{
			public void Dispose()
			{
			}
		}
	}
}

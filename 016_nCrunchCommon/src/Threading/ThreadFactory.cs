/*
 * Runs each requested action on a new background thread named with an NCrunch. prefix, wrapped in
 * a PooledWorkItem. The thread applies core affinity when an ICpuCoreAffinitiser is registered,
 * runs the item, logs any exception, then restores affinity. After BeginTrackingThreads creates
 * the list, each new item is recorded and logged, then removed when its thread ends. The count and
 * lookup methods need that list to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using Thread = System.Threading.Thread;


namespace nCrunch.Common.Threading
{
	public class ThreadFactory : IThreadFactory
	{
		private List<ThreadUnderTracking> _threads;
		private readonly object _threadsLockHandle = new object();
		private readonly ICpuCoreAffinitiser _threadAffinitiser;

		public ThreadFactory()
		{
			// TryGet allows there to be no affinitiser, and every affinity step is then skipped.
			_threadAffinitiser = ServiceLocator.TryGet<ICpuCoreAffinitiser>();
		}

		public void CreateThread(Action threadStart, string threadName, int[] useCores = null)
		{
			var pooledWorkItem = new PooledWorkItem(threadStart, threadName, useCores);

			if (_threads != null) // The user is monitoring thread activity, so lets update their status
			{
				var threadUnderTracking = new ThreadUnderTracking { Thread = pooledWorkItem, Category = threadName };
				addThread(threadUnderTracking);

				Logger.LogLine("Tracking new thread: {0}_{1}", threadName, pooledWorkItem.GetHashCode());
				Logger.LogLine("Number of executing threads is now " + GetThreadCount());
			}

			// Registration happens before Start, so the entry exists before startThread can try to
			// remove it.
			var thread = new Thread(startThread)
			{
				IsBackground = true,
				Name = "NCrunch." + threadName
			};
			thread.Start(pooledWorkItem);
		}

		private void startThread(object obj)
		{
			var workItem = (PooledWorkItem)obj;
			if (_threadAffinitiser != null)
			{
				ErrorHandler.DoWithErrorHandling(() => { _threadAffinitiser.AssignNCrunchAffinityToCurrentThread(workItem.UseCores); });
			}
			try
			{
				workItem.Start();
			}
			catch (Exception ex)
			{
				// If the error handler cannot be fetched or fails, the exception is printed to the
				// console instead.
				try
				{
					ServiceLocator.Get<IErrorHandler>().LogException(ex, ErrorCategory.Internal);
				}
				catch
				{
					Console.WriteLine(ex.ToString());
				}
			}
			finally
			{
				// Cleanup runs whether or not the action threw, undoing affinity and dropping the
				// tracked entry.
				ErrorHandler.DoWithErrorHandling(() =>
				{
					if (_threadAffinitiser != null)
					{
						_threadAffinitiser.RestoreNormalAffinityToCurrentThread();
					}

					if (_threads != null) // The user is monitoring thread activity, so lets update their status
					{
						removeThread(workItem);
					}
				});
			}
		}

		public void BeginTrackingThreads()
		{
			// Replaces any existing list without taking the lock, discarding entries already
			// tracked.
			_threads = new List<ThreadUnderTracking>();
		}

		public int GetThreadCount()
		{
			lock (_threadsLockHandle)
			{
				return _threads.Count;
			}
		}

		public ThreadUnderTracking GetFirstThread()
		{
			lock (_threadsLockHandle)
			{
				return _threads.FirstOrDefault();
			}
		}

		public ThreadUnderTracking GetThread(int index)
		{
			lock (_threadsLockHandle)
			{
				return _threads[index];
			}
		}

		private void addThread(ThreadUnderTracking thread)
		{
			lock (_threadsLockHandle)
			{
				_threads.Add(thread);
			}
		}

		private void removeThread(PooledWorkItem workItem)
		{
			string textDescription;
			lock (_threadsLockHandle)
			{
				_threads.RemoveAll(t => t.Thread == workItem);
				
				// The text is built under the lock so the log call can happen after the lock is
				// released.
				textDescription = _threads.Select(t => t + "_" + t.Thread.GetHashCode()).JoinAsStrings(Environment.NewLine);
			}

			Logger.LogLine("Tracked thread {0}_{1} is terminating.  Threads under tracking: \r\n{2}", workItem.Name,
				workItem.GetHashCode(), textDescription);
		}

		public class ThreadUnderTracking
		{
			public PooledWorkItem Thread { get; set; }
			public string Category { get; set; }

			public override string ToString()
			{
				if (Thread == null)
				{
					return "(null)";
				}
				return Category + ": " + Thread.Name;
			}
		}
	}
}

using System;
using System.Diagnostics;
using System.IO;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc.Fast;
using Xunit;

namespace nCrunch.Tests.TaskRunner
{
	public class TaskRunnerProcessTests
	{
		private static readonly string BinDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin"));

		/// <summary>
		/// Started as the engine starts it (the arguments of TaskRunnerProgram.Initialise), a task runner serves calls over
		/// the fast IPC and ends when its owner process ends: the Mono launchers, and the .NET runner that the engine starts
		/// through its bootstrap for .NET projects.
		/// </summary>
		[Theory]
		[InlineData("mono", "nCrunch.TaskRunner48.x64.exe", "nCrunch.TaskRunner.dll")]
		[InlineData("mono", "NCrunch.TaskRunner40.x86.exe", "nCrunch.TaskRunner.dll")]
		[InlineData("dotnet", "nCrunch.TaskRunner.Net6.x64.dll", "nCrunch.TaskRunner.DotNetCore.20.x64.dll")]
		public void RunnerServesCallsOverFastIpcAndEndsWithItsOwner(string host, string runner, string taskAssemblyFileName)
		{
			var taskAssembly = Path.Combine(BinDirectory, taskAssemblyFileName);
			var ipcName = Guid.NewGuid().ToString("N");
			var contract = new SerializationContract(new[] { typeof(TaskEnvironmentController), typeof(ProcessIdQuery), typeof(CallMethodMessage) }, true, false);

			using (var owner = Process.Start(new ProcessStartInfo("sleep", "120") { UseShellExecute = false }))
			using (var runnerProcess = Process.Start(new ProcessStartInfo(host, $"\"{Path.Combine(BinDirectory, runner)}\" {owner.Id} none {ipcName} \"{taskAssembly}\" {typeof(CallMethodMessage).FullName} \"{BinDirectory}\" true") { UseShellExecute = false }))
			using (var runnerExit = new ProcessWaitHandle(runnerProcess.Id))
			using (var client = new FastIpcClient(contract, true, ipcName))
			{
				try
				{
					client.Connect(60000, runnerExit);
					var query = client.CreateRemoteInstance<ProcessIdQuery>(FilePath.FromAbsolutePath(taskAssembly), null);

					Assert.Equal(runnerProcess.Id, query.GetProcessId());

					owner.Kill();
					Assert.True(runnerProcess.WaitForExit(30000), "the task runner outlived its owner");
				}
				finally
				{
					if (!runnerProcess.HasExited)
						runnerProcess.Kill();
				}
			}
		}
	}
}

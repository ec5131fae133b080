/*
 * Restarts the grid node service: if the controller reports it running, it is stopped, killing its
 * process if stopping throws, then started again after a ten-second pause.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;


namespace nCrunch.GridNode.Recycler
{
	class Program
	{
		static void Main(string[] args)
		{
			Console.WriteLine("(Re)starting NCrunch Grid Node Service ...");

			var controller = new NodeServiceController();

			if (controller.IsRunning)
			{
				try
				{
					controller.Stop();
					controller.WaitUntilStopped();
				}
				catch
				{
					try
					{
						// Kills only the first process with this name; if none exists, First
						// throws and the empty catch ignores it.
						System.Diagnostics.Process.GetProcessesByName("NCrunch.GridNode.Service").First().Kill();
					}
					catch
					{
					}
				}
			}

			Thread.Sleep(10000);
			controller.Start();
		}
	}
}

/*
 * An exception whose message names the ID of the external process whose load timed out.
 */
using System;

namespace nCrunch.Core.ProcessManagement
{
	public class ProcessLoadTimeoutException : Exception
	{
		public ProcessLoadTimeoutException(String processId) : base("Load of external process with ID " + processId + " has failed due to timeout")
		{
		}
	}
}

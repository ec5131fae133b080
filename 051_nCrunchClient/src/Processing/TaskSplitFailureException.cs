/*
 * Parameterless exception type with no message or extra data.
 */
namespace nCrunch.Client.Processing
{
	using System;

	public class TaskSplitFailureException : Exception
	{
		public TaskSplitFailureException()
		{
		}
	}
}

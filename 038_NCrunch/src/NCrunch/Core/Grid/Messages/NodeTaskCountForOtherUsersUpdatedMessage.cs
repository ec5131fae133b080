/*
 * A grid node message that carries a count of tasks for other users, fixed when the message is
 * created.
 */
using System;

namespace nCrunch.Core.Grid.Messages
{
	[Serializable]
	public class NodeTaskCountForOtherUsersUpdatedMessage : NodeMessage
	{
		private int _taskCountForOtherUsers;

		public NodeTaskCountForOtherUsersUpdatedMessage( int taskCountForOtherUsers )
		{
			_taskCountForOtherUsers = taskCountForOtherUsers;
		}

		public int TaskCountForOtherUsers
		{
			get
			{ 
				return _taskCountForOtherUsers;
			}
		}
	}
}

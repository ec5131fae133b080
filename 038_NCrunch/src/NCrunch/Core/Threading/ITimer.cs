/*
 * Declares a timer that can be started and stopped, with a replaceable action.
 */
using System;

namespace nCrunch.Common
{
	public interface ITimer
	{
		void Start();
		void Stop();

		Action Action { get; set; }
	}
}

/*
 * Parameterless exception with no message or data beyond its type.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
	public class RequestCancelledException : Exception
	{
		public RequestCancelledException()
		{
		}
	}
}

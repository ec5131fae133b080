/*
 * Exception type that carries only a message, which it passes straight to the base Exception.
 */
using System;

namespace nCrunch.Client.Model.CodeCoverage
{
	public class CoverageMappingException : Exception
	{
		public CoverageMappingException(string message) : base(message)
		{
		}
	}
}

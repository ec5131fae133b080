/*
 * Defines an exception type that carries only a caller-supplied message.
 */
using System;

namespace nCrunch.Compiler.StaticManipulation
{
	public class CilTypeHashException : Exception
	{
		public CilTypeHashException(string message) : base(message)
		{
		}
	}
}

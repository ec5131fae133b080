/*
 * Contract for logging exceptions or messages by category and reading back stored errors.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common
{
	public interface IErrorLogger
	{
		IList<ErrorLogger.StoredError> StoredErrors { get; }
		void LogException(Exception exception, ErrorCategory category);
		void LogError(string message, ErrorCategory category);
	}
}

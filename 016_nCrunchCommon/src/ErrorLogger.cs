/*
 * Writes categorised errors and exceptions as public-verbosity lines to a logger from
 * ServiceLocator. While StoreErrors is on, it also keeps each one as a StoredError in a list that
 * callers can read. DoWithErrorHandling runs an action and passes any exception to the
 * IErrorLogger from ServiceLocator.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.Logging;

namespace nCrunch.Common
{
	public class ErrorLogger : IErrorLogger
	{
		private readonly ILogger logger;
		private bool storeErrors;
		private readonly IList<StoredError> storedErrors = new List<StoredError>();

		public ErrorLogger()
		{
			// An ILogger must already be registered in ServiceLocator when this runs; it is
			// resolved once and reused for every line.
			logger = ServiceLocator.Get<ILogger>();
		}

		/// <summary>
		/// Every exception from the action is logged as Internal and then swallowed, so the caller
		/// gets no sign of failure.
		/// </summary>
		public static void DoWithErrorHandling(Action action)
		{
			Exception exception = null;
            try
            {
               action();
            }
            catch (Exception e)
            {
                exception = e;
                ServiceLocator.Get<IErrorLogger>().LogException(exception, ErrorCategory.Internal);
            }
		}

		public bool StoreErrors
		{
			get { return storeErrors; }
			set { storeErrors = value; }
		}

		public void LogException(Exception exception, ErrorCategory category)
		{
            // The log line gets the full ToString text, while a stored entry keeps only Message
            // plus the exception object.
            LogToFile(exception.ToString(), category);

			if (StoreErrors)
				storedErrors.Add(new StoredError { Category = category, Exception = exception, Message = exception.Message });
		}

		public void LogError(string message, ErrorCategory category)
		{
            LogToFile(message, category);

			if (StoreErrors)
				storedErrors.Add(new StoredError { Category = category, Message = message });
		}

        private void LogToFile(string message, ErrorCategory category)
		{
			// Example: category Internal with message "boom" gives ".ERROR (Internal) boom".
			logger.LogLine(LogVerbosity.Public, string.Format(".ERROR ({0}) {1}", category, message));
		}

		/// <summary>
		/// The live list is returned, not a copy; this class never removes entries.
		/// </summary>
		public IList<StoredError> StoredErrors
		{
			get { return storedErrors; }
		}

		public class StoredError
		{
			private Exception exception;
			private ErrorCategory category;
			private string message;

			public Exception Exception
			{
				get { return exception; }
				set { exception = value; }
			}

			public ErrorCategory Category
			{
				get { return category; }
				set { category = value; }
			}

			public string Message
			{
				get { return message; }
				set { message = value; }
			}

		    public override string ToString()
		    {
		        return string.Format("[Category: {0}, Message: {1}, Exception: {2}]", Category, Message, Exception);
		    }
		}
	}
}

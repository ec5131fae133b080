using System;

namespace nCrunch.Common
{
    /// <summary>
    /// An error as shown to the user: a one-line message, the full details and when it was
    /// reported. It travels between processes inside ErrorEvent.
    /// </summary>
    [Serializable]
    public class CapturedError
    {
        public CapturedError()
        {
            Id = Guid.NewGuid().ToString();
            ReportedAt = DateTime.UtcNow;
            ShowErrorIcon = true;
        }

        /// <summary>
        /// A null exception leaves the message and details for the caller to fill.
        /// </summary>
        public CapturedError(Exception exception, ErrorCategory category = ErrorCategory.UnexpectedException) : this()
        {
            Category = category;

            if (exception != null)
            {
                Message = exception.Message;
                Details = ExceptionTextExtractor.ExtractTextFromException(exception);
            }
        }

        public string Id { get; set; }

        public string Message { get; set; }

        public string Details { get; set; }

        public ErrorCategory Category { get; set; }

        public DateTime ReportedAt { get; set; }

        public bool ShowErrorIcon { get; set; }

        /// <summary>
        /// Set once the user has seen the error, so it no longer counts as unread.
        /// </summary>
        public bool HasBeenRead { get; set; }

        public override string ToString()
        {
            return "(" + Category + ") " + (Details ?? Message);
        }
    }
}

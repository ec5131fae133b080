/*
 * Holds the immutable outcome of a license check: whether it passed, a message and whether it is
 * important, and an issue date that stays null unless supplied.
 */
using System;

namespace JalsaLix.Model.Client
{
    public class UserCheckResult
    {
        public UserCheckResult(bool isValid, bool isImportantMessage, string message, DateTime? licenseIssueDate = null)
        {
            IsValid = isValid;
            Message = message;
            IsImportantMessage = isImportantMessage;
            LicenseIssueDate = licenseIssueDate;
        }

        public bool IsValid { get; private set; }
        public bool IsImportantMessage { get; private set; }
        public string Message { get; private set; }
        public DateTime? LicenseIssueDate { get; private set; }
    }
}

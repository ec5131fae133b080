/*
 * Sends a bug report's text fields and its encrypted zip of entries as one HTTPS POST, then checks
 * the reply. Submit returns the reply with ".enc" appended when it is accepted. It returns null
 * when the URL is not HTTPS, the payload is over the size limit, the reply is malformed, or
 * anything throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JalsaLix.Model.Client.BugReports
{
    public class SubmitableBugReport
    {
        public const string SubmissionUrl = "https://reports.example/bugReport/upload";
        /// <summary>
        /// 50 MiB (50 × 1024 × 1024), checked against the encrypted payload.
        /// </summary>
        public const long MaximumReportBytes = 52428800;

        private readonly string _productId;
        private readonly string _versionId;
        private readonly string _bugName;
        private readonly string _bugDescription;
        private readonly BugReportEntrySet _entrySet;
        private readonly DateTime _consentGiven;

        public SubmitableBugReport(string productId, string versionId, string bugName, string bugDescription, BugReportEntrySet entrySet, DateTime consentGiven)
        {
            _entrySet = entrySet;
            _bugDescription = bugDescription;
            _bugName = bugName;
            _versionId = versionId;
            _productId = productId;
            _consentGiven = consentGiven;
        }

        public string Submit(IWebActionService webActionService)
        {
            return Submit(webActionService, SubmissionUrl);
        }

        public string Submit(IWebActionService webActionService, string submissionUrl)
        {
            try
            {
                // The outer catch handles the exception thrown below, so a non-HTTPS URL yields
                // null rather than an exception.
                if (new Uri(submissionUrl).Scheme != Uri.UriSchemeHttps)
                {
                    throw new ArgumentException("Bug reports require HTTPS.", "submissionUrl");
                }

                // Name and description are cut to 1024 and 4096 characters. Consent is sent as UTC
                // ticks in the invariant culture, so the number does not depend on the local time
                // zone or culture.
                var fields = new Dictionary<string, string>
                {
                    {"name", truncate(_bugName, 1024)},
                    {"description", truncate(_bugDescription, 4096)},
                    {"versionId", _versionId},
                    {"productId", _productId},
                    {"consentGiven", _consentGiven.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)},
                };
                
                using (Stream fileStream = _entrySet.GetCompressedAndEncryptedData())
                {
                    if (fileStream.Length > MaximumReportBytes)
                    {
                        return null;
                    }

                    // EncryptReport leaves the stream at its end, so it must be rewound before
                    // upload.
                    fileStream.Position = 0;
                    var result = webActionService.HttpPostFile(submissionUrl, fields, fileStream, 300000);

                    // An accepted reply is exactly 35 ASCII bytes: "D5-" followed by 32 characters
                    // that are checked below.
                    if (result == null || result.Length != 35)
                    {
                        return null;
                    }

                    var resultString = Encoding.ASCII.GetString(result);

                    if (!resultString.StartsWith("D5-", StringComparison.Ordinal))
                    {
                        return null;
                    }

                    // Each character after the prefix must be 0-9 or a-f; uppercase hex fails the
                    // check.
                    for (int i = 3; i < resultString.Length; i++)
                    {
                        if (resultString[i] < '0' || resultString[i] > '9')
                        {
                            if (resultString[i] < 'a' || resultString[i] > 'f')
                            {
                                return null;
                            }
                        }
                    }

                    return resultString + ".enc";
                }
            }
            catch
            {
                return null;
            }
        }

        private string truncate(string value, int maximumLength)
        {
            // Null becomes empty. A 5000-character description with limit 4096 keeps its first
            // 4096 characters, and shorter strings are returned unchanged.
            return (value ?? string.Empty).Substring(0, Math.Min((value ?? string.Empty).Length, maximumLength));
        }
	}
}

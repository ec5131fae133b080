namespace JalsaLix.Model.Client
{
	using System;

	/// <summary>
	/// The stored licence: a user name and key, or a licence server (URL, server user name and the
	/// name, issue date and token expiry the server last granted). EvaluationExpiry records the
	/// evaluation period (MinValue while none has started) and is carried over by every kind.
	/// </summary>
	public class LicenseDetails
	{
		private LicenseDetails()
		{
		}

		public static LicenseDetails CreateForUser(string licenseName, string key, DateTime evaluationExpiry)
		{
			return new LicenseDetails
			{
				LicenseName = licenseName,
				Key = key,
				ServerUrl = string.Empty,
				ServerUserName = string.Empty,
				EvaluationExpiry = evaluationExpiry,
				ServerLicenseIssueDate = DateTime.MinValue,
				TokenExpires = DateTime.MinValue
			};
		}

		public static LicenseDetails CreateForLicenseServer(string serverUrl, string serverUserName, string licenseName, DateTime evaluationExpiry, DateTime serverLicenseIssueDate, DateTime tokenExpires)
		{
			return new LicenseDetails
			{
				LicenseName = licenseName,
				Key = string.Empty,
				ServerUrl = serverUrl,
				ServerUserName = serverUserName,
				EvaluationExpiry = evaluationExpiry,
				ServerLicenseIssueDate = serverLicenseIssueDate,
				TokenExpires = tokenExpires
			};
		}

		public string LicenseName { get; private set; }

		public string Key { get; private set; }

		public string ServerUrl { get; private set; }

		public string ServerUserName { get; private set; }

		public DateTime EvaluationExpiry { get; private set; }

		public DateTime ServerLicenseIssueDate { get; private set; }

		public DateTime TokenExpires { get; private set; }
	}
}

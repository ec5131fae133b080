/*
 * Converts licence details to and from named text values shared by the file and registry storage
 * systems. ToValues always writes all seven names, with null strings as empty and dates as tick
 * counts. FromValues reads them back through a lookup that returns null for an absent name, and
 * picks the licence kind from ServerUrl.
 */
namespace JalsaLix.Model.Client.RegistrationStorageSystems
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	/// <summary>
	/// The stored form of licence details shared by the storage systems: named text values, with
	/// dates as invariant UTC ticks. Details without a LicenseName value count as not stored.
	/// </summary>
	internal static class LicenseDetailsValues
	{
		/// <summary>
		/// Holds the same seven names that ToValues writes. RegistryStorageSystem deletes exactly
		/// these when clearing, so a name added to ToValues must also be added here or it stays
		/// behind.
		/// </summary>
		public static readonly string[] Names = { "LicenseName", "Key", "ServerUrl", "ServerUserName", "EvaluationExpiry", "ServerLicenseIssueDate", "TokenExpires" };

		public static IDictionary<string, string> ToValues(LicenseDetails details)
		{
			return new Dictionary<string, string>
			{
				{ "LicenseName", details.LicenseName ?? string.Empty },
				{ "Key", details.Key ?? string.Empty },
				{ "ServerUrl", details.ServerUrl ?? string.Empty },
				{ "ServerUserName", details.ServerUserName ?? string.Empty },
				{ "EvaluationExpiry", toText(details.EvaluationExpiry) },
				{ "ServerLicenseIssueDate", toText(details.ServerLicenseIssueDate) },
				{ "TokenExpires", toText(details.TokenExpires) }
			};
		}

		public static LicenseDetails FromValues(Func<string, string> getValue)
		{
			var licenseName = getValue("LicenseName");
			// Only a missing name gives null. An empty LicenseName still yields details, because
			// ToValues writes null names as empty.
			if (licenseName == null)
				return null;

			var serverUrl = getValue("ServerUrl") ?? string.Empty;
			var evaluationExpiry = toDate(getValue("EvaluationExpiry"));

			// A non-empty ServerUrl selects a licence-server licence. Otherwise a user-key licence
			// is built, and any stored server user name, issue date and token expiry are ignored.
			if (serverUrl.Length > 0)
				return LicenseDetails.CreateForLicenseServer(serverUrl, getValue("ServerUserName") ?? string.Empty, licenseName, evaluationExpiry, toDate(getValue("ServerLicenseIssueDate")), toDate(getValue("TokenExpires")));

			return LicenseDetails.CreateForUser(licenseName, getValue("Key") ?? string.Empty, evaluationExpiry);
		}

		private static string toText(DateTime date)
		{
			// Only the ticks are written; the DateTime's Kind is lost, and toDate always reads the
			// value back as UTC.
			return date.Ticks.ToString(CultureInfo.InvariantCulture);
		}

		private static DateTime toDate(string text)
		{
			// A missing or empty value gives DateTime.MinValue, so MinValue written as "0"
			// round-trips. Text that is not an integer makes long.Parse throw.
			return string.IsNullOrEmpty(text) ? DateTime.MinValue : new DateTime(long.Parse(text, CultureInfo.InvariantCulture), DateTimeKind.Utc);
		}
	}
}

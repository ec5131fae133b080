namespace JalsaLix.Model.Client
{
	using System;

	/// <summary>
	/// Talks to a licence server. Either call may throw or return null when the server cannot be
	/// reached; the caller treats both the same way.
	/// </summary>
	public interface ILicenseProtocol
	{
		LicenseTryAllocateResponseMessage QueryServer(string serverUserName, DateTime applicableLicensesStartDate, string productAuthenticationData, string serverUrl, bool leaseRequired, string machineName, string loginName);

		LicensePollResponseMessage PollServer(string serverUserName, string serverUrl, string machineName, string loginName);
	}
}

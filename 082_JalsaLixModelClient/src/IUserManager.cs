/*
 * Declares what a host calls to license the product: Initialise with its product data, storage
 * level and server protocol, then forcing evaluation, checking the stored licence, or showing the
 * entry dialog.
 */
namespace JalsaLix.Model.Client
{
	using System;
	using JalsaLix.Model.Client.RegistrationStorageSystems;

	public interface IUserManager
	{
		void Initialise(IntPtr mainWindowHandle, string productName, byte[] applicableProductAuthenticationData, DateTime applicableLicensesStartDate, StorageLevel storageLevel, ILicenseProtocol protocol, bool licenseServerLeaseRequired);

		void ForceEvaluationModeIfAvailable();

		UserCheckResult CheckCurrentLicense(bool allowShowEntryWindow = true);

		UserCheckResult ShowEntryWindow(string initialMessage);
	}
}

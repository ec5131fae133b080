/*
 * Keeps the product's current license details in one field, loads and saves them through an
 * aggregate of storage systems, and decides whether the product may run. CheckCurrentLicense is
 * the main entry. It loads stored details and handles an evaluation license locally. Otherwise it
 * validates either by decoding a key or by querying a license server through the protocol, and it
 * may open the entry window and then re-check once with the window disabled. Initialise must run
 * before any check, because it sets the protocol, the storage system and the authentication data.
 * When a server license is valid and a lease is required, a timer polls the server to extend the
 * token expiry or to publish a revocation event.
 */
namespace JalsaLix.Model.Client
{
	using System;
	using System.Reflection;
	using System.Security.Principal;
	using nCrunch.Common;
	using nCrunch.Common.EventPiping;
	using nCrunch.Common.IO;
	using JalsaLix.Model.Client.RegistrationStorageSystems;

  [Obfuscation(Feature = "virtualization", Exclude = false)]
	public class UserManager : IUserManager
	{
		#region Fields

		/// <summary>
		/// The address file sits in the assembly's directory on disk; when no details exist yet,
		/// its non-empty content is taken as a license server URL.
		/// </summary>
		public static FilePath LicenseManagerAddressFile = typeof(UserManager).Assembly.GetLocationOnDisk(true).Directory.GetFile("LicenseServerAddress.txt", false);

		private const string _evaluationLicense = "Evaluation License";

		private ILicenseEntryWindow _entryWindow;
		private string _applicableProductAuthenticationData;
		private IRegistrationStorageSystem _storageSystem;
		private IntPtr _mainWindowHandle;
		private DateTime _applicableLicensesStartDate;
		private ILicenseProtocol _protocol;
		private LicenseDetails _licenseDetails;
		private ITimer _licenseServerPollingTimer;
		private bool _licenseServerLeaseRequired;

		#endregion

		#region IUserManager and IInitialisable

		public void Initialise(
			IntPtr mainWindowHandle,
			string productName,
			byte[] applicableProductAuthenticationData,
			DateTime applicableLicensesStartDate,
			StorageLevel storageLevel,
			ILicenseProtocol protocol,
			bool licenseServerLeaseRequired)
		{
			_licenseServerLeaseRequired = licenseServerLeaseRequired;
			_protocol = protocol;
			_applicableLicensesStartDate = applicableLicensesStartDate;
			_mainWindowHandle = mainWindowHandle;
			// The authentication bytes are kept as BitConverter hex text, for example { 0x1A, 0x2B
			// } becomes "1A-2B", and that text is what the decoder and the server query receive.
			_applicableProductAuthenticationData = BitConverter.ToString(applicableProductAuthenticationData);
			
			// Machine level adds a temp-data store as a third member of the aggregate; every other
			// level uses only the registry and user-data stores.
			if (storageLevel == StorageLevel.Machine)
			{
				_storageSystem = new AggregateStorageSystem(
					new RegistryStorageSystem(productName, storageLevel),
					new UserDataStorageSystem(productName, storageLevel),
					new TempDataStorageSystem(productName));
			}
			else
			{
				_storageSystem = new AggregateStorageSystem(
					new RegistryStorageSystem(productName, storageLevel),
					new UserDataStorageSystem(productName, storageLevel));
			}

		}

		public void ForceEvaluationModeIfAvailable()
		{
			// Loads stored details first, so that an evaluation expiry already on record is seen;
			// with a null field, IsEvaluationLicenseAvailable would always return true.
			CheckCurrentLicense(false);
			if (IsEvaluationLicenseAvailable())
			{
				SetEvaluationLicense();
			}
		}
		
		#endregion

		/// <summary>
		/// Created on first use unless SetEntryWindow has already supplied one.
		/// </summary>
		private ILicenseEntryWindow EntryWindow
		{
			get
			{
				if (_entryWindow == null)
				{
					_entryWindow = new LicenseEntryWindow();
				}
				return _entryWindow;
			}
		}

		/// <summary>
		/// Removing a license switches to the evaluation license rather than clearing details, and
		/// the earlier evaluation expiry is kept, so an expired evaluation stays expired.
		/// </summary>
		public void RemoveLicense()
		{
			SetEvaluationLicense();
		}

		/// <summary>
		/// Takes an object and casts it; a value of the wrong type throws InvalidCastException.
		/// This replaces the store chosen by Initialise.
		/// </summary>
		internal void SetStorageSystem(object storageSystem)
		{
			_storageSystem = (IRegistrationStorageSystem)storageSystem;
		}

		internal void SetEntryWindow(object entryWindow)
		{
			_entryWindow = (ILicenseEntryWindow)entryWindow;
		}

		public UserCheckResult ShowEntryWindow(string initialMessage)
		{
			if (_licenseDetails == null)
			{
				// With no details at all, the address file may prefill a server URL before the
				// window opens.
				tryPrepareDefaultsUsingAddressFile();
			}
			EntryWindow.Show(this, _mainWindowHandle, initialMessage, _licenseServerLeaseRequired);
			return CheckCurrentLicense(false);
		}

		internal bool IsEvaluationLicense
		{
			get
			{
				// All four tests must pass: the fixed evaluation name, an empty key, and an expiry
				// below MaxValue, so a keyed license carrying the same name does not count as
				// evaluation.
				return _licenseDetails != null &&
					_licenseDetails.LicenseName == _evaluationLicense &&
						_licenseDetails.Key == string.Empty &&
							_licenseDetails.EvaluationExpiry < DateTime.MaxValue;
			}
		}

		internal bool IsUsingLicenseServer
		{
			get
			{
				return _licenseDetails != null && !string.IsNullOrEmpty(_licenseDetails.ServerUrl);
			}
		}

		internal string LicenseName
		{
			get
			{
				return _licenseDetails != null ? _licenseDetails.LicenseName : string.Empty;
			}
		}

		internal string RegistrationKey
		{
			get
			{
				return _licenseDetails != null ? _licenseDetails.Key : string.Empty;
			}
		}

		internal string ServerUrl
		{
			get
			{
				return _licenseDetails != null ? _licenseDetails.ServerUrl : string.Empty;
			}
		}

		internal string ServerUserName
		{
			get
			{
				return _licenseDetails != null ? _licenseDetails.ServerUserName : string.Empty;
			}
		}

		internal UserCheckResult CheckLicense(LicenseDetails licenseDetails)
		{
			UserCheckResult result = null;

			// The result is captured from the lambda, so it stays null if the lambda never runs.
			CultureUtils.ExecuteWithUSCulture(() => {
				result = doCheckLicense(licenseDetails);
			});

			return result;
		}

		private UserCheckResult doCheckLicense(LicenseDetails licenseDetails)
		{
			try
			{
				// A server URL takes precedence, and the key and name are then ignored. Any
				// exception below, including one from the decoder, becomes the generic error
				// result.
				if (!string.IsNullOrEmpty(licenseDetails.ServerUrl))
				{
					return getLicenseCheckResultFromLicenseServer(licenseDetails);
				}

				// Both empty gives the missing-key message and an empty name alone gives the
				// missing-name message; an empty key with a name still goes to the decoder.
				if (string.IsNullOrEmpty(licenseDetails.Key) && string.IsNullOrEmpty(licenseDetails.LicenseName))
				{
					return new UserCheckResult(false, true, "You must specify a license key to use this product");
				}

				if (string.IsNullOrEmpty(licenseDetails.LicenseName))
				{
					return new UserCheckResult(false, true, "You must specify a license name");
				}

				var d = new Decoder(licenseDetails.Key);
				return d.GetUserCheckResult(licenseDetails.LicenseName, _applicableLicensesStartDate, _applicableProductAuthenticationData);
			}
			catch
			{
				return new UserCheckResult(false, true, "An error occurred while trying to validate your license details");
			}
		}

		public void StartPollingLicenseServer()
		{
			// Without a required lease this does nothing. Otherwise the existing timer is stopped
			// first, so repeated calls leave only one timer, firing every ten minutes.
			if (!_licenseServerLeaseRequired)
			{
				return;
			}

			stopPollingLicenseServer();

			_licenseServerPollingTimer = ServiceLocator.Get<ITimerFactory>()
				.CreateTimer(new TimeSpan(0, 10, 0), pollServer, true, false, false);
		}

		private void stopPollingLicenseServer()
		{
			if (_licenseServerPollingTimer != null)
			{
				_licenseServerPollingTimer.Stop();
				_licenseServerPollingTimer = null;
			}
		}

		private void pollServer()
		{
			LicensePollResponseMessage pollResponse;
			// Reads the details once for the server call; the queued action later reads the field
			// again.
			var lic = _licenseDetails;

			try
			{
				pollResponse = _protocol.PollServer(lic.ServerUserName, lic.ServerUrl, Environment.MachineName, getCurrentUser());
			}
			catch
			{
				pollResponse = null;
			}

			// A failed or empty poll skips this tick and leaves the details unchanged.
			if (pollResponse == null)
			{
				return;
			}

			QueuedActionHandler.QueueCoreAction(() =>
			{
				if (pollResponse.Result == LicensePollResult.Ok)
				{
					updateLicenseTokenExpiryDate(pollResponse.NewTokenExpiryDate);
				}
				else
				{
					// Any result other than Ok first resets the details to a bare server entry,
					// which also stops polling. LicenseInUse then publishes a revocation, while
					// other results query the server again and restart polling only if that
					// succeeds.
					SetLicenseServerDetails(_licenseDetails.ServerUserName, _licenseDetails.ServerUrl);

					if (pollResponse.Result == LicensePollResult.LicenseInUse)
					{
						EventRouter.Publish(new LicenseTokenRevokedEvent("The license you have been using has been reallocated to a different machine on the network"));
					}
					else if (getLicenseCheckResultFromLicenseServer(_licenseDetails).IsValid)
					{
						StartPollingLicenseServer();
					}
					else
					{
						EventRouter.Publish(new LicenseTokenRevokedEvent("The license you have been using has been removed from the license server"));
					}
				}
			}, false);
		}

		private void updateLicenseTokenExpiryDate(DateTime newTokenExpiryDate)
		{
			_licenseDetails = LicenseDetails.CreateForLicenseServer(
				_licenseDetails.ServerUrl,
				_licenseDetails.ServerUserName,
				_licenseDetails.LicenseName,
				_licenseDetails.EvaluationExpiry,
				_licenseDetails.ServerLicenseIssueDate,
				newTokenExpiryDate);

			_storageSystem.SaveLicenseDetails(_licenseDetails);
		}

		private string getCurrentUser()
		{
			// A null identity sends a null user name to the protocol.
			var identity = WindowsIdentity.GetCurrent();
			if (identity == null)
			{
				return null;
			}

			return identity.Name;
		}

		private UserCheckResult getLicenseCheckResultFromLicenseServer(LicenseDetails licenseDetails)
		{
			LicenseTryAllocateResponseMessage licenseResponse;

			try
			{
				licenseResponse = _protocol.QueryServer(licenseDetails.ServerUserName, 
					_applicableLicensesStartDate, 
					_applicableProductAuthenticationData, 
					licenseDetails.ServerUrl, 
					_licenseServerLeaseRequired, 
					Environment.MachineName, 
					getCurrentUser());
			}
			catch
			{
				licenseResponse = null;
			}

			if (licenseResponse == null)
			{
				// When the server is unreachable, the stored token still counts until it expires.
				// For example, a token expiring at 12:00 gives a valid result with the stored
				// issue date at 11:00, but at 13:00 it gives the expired message.
				if (CurrentDate.UtcNow < licenseDetails.TokenExpires)
				{
					return new UserCheckResult(true, false, "This product is licensed to " + licenseDetails.LicenseName, licenseDetails.ServerLicenseIssueDate);
				}

				// TokenExpires at MinValue means no token was ever granted, so the message does
				// not mention expiry.
				return licenseDetails.TokenExpires > DateTime.MinValue ? 
					new UserCheckResult(false, true, "Unable to connect to the specified license server and license token has expired") :
					new UserCheckResult(false, true, "Unable to connect to the specified license server");
			}

			if (licenseResponse.FailureMessage != null)
			{
				// A refusal clears the license name and token dates before the server's message is
				// returned.
				SetLicenseServerDetails(licenseDetails.ServerUserName, licenseDetails.ServerUrl);
				return new UserCheckResult(false, true, licenseResponse.FailureMessage);
			}

			// The evaluation expiry comes from the current field, not the argument. Both response
			// dates must be present: .Value throws otherwise, and doCheckLicense turns that into
			// the generic error result.
			_licenseDetails = LicenseDetails.CreateForLicenseServer(
				licenseDetails.ServerUrl,
				licenseDetails.ServerUserName,
				licenseResponse.LicenseName,
				_licenseDetails == null ? DateTime.MinValue : _licenseDetails.EvaluationExpiry,
				licenseResponse.LicenseIssueDate.Value,
				licenseResponse.TokenExpiryDate.Value);

			_storageSystem.SaveLicenseDetails(_licenseDetails);

			return new UserCheckResult(true, false,
				"This product is licensed to " + licenseResponse.LicenseName,
				licenseResponse.LicenseIssueDate);
		}

		public void TryLoadLicenseDetails()
		{
			// Loads only when the field is null, so details already in memory are never
			// overwritten by stored ones.
			if (_licenseDetails == null)
			{
				_licenseDetails = _storageSystem.LicenseDetails;
			}
		}

		public UserCheckResult CheckCurrentLicense(bool allowShowEntryWindow = true)
		{
			// Without a display (a console run on a build server) the window cannot open: the check goes on as if it was closed.
			allowShowEntryWindow &= Environment.OSVersion.Platform != PlatformID.Unix || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
			if (_licenseDetails == null)
			{
				_licenseDetails = _storageSystem.LicenseDetails;

				if (_licenseDetails == null)
				{
					if (allowShowEntryWindow)
					{
						tryPrepareDefaultsUsingAddressFile();
						EntryWindow.Show(this, _mainWindowHandle, null, _licenseServerLeaseRequired);
						// Each re-check passes false, so a single top-level call shows the window
						// at most once.
						return CheckCurrentLicense(false);
					}

					// The evaluation option is mentioned only while IsEvaluationLicenseAvailable
					// holds.
					return new UserCheckResult(false, true, IsEvaluationLicenseAvailable() ? "Please specify a license key, or choose to use an evaluation license" : "Please specify a license key");
				}
			}

			if (IsEvaluationLicense)
			{
				// An expiry at or before the current UTC time ends the evaluation.
				if (_licenseDetails.EvaluationExpiry <= CurrentDate.UtcNow)
				{
					if (allowShowEntryWindow)
					{
						EntryWindow.Show(this, _mainWindowHandle, null, _licenseServerLeaseRequired);
						return CheckCurrentLicense(false);
					}

					return new UserCheckResult(false, true, "The evaluation period for this product has ended");
				}

				var expiryPendingMessage = new ExpiryPendingMessage(_licenseDetails.EvaluationExpiry, DateTime.MaxValue);
				return expiryPendingMessage.EvaluationExpiryMessage;
			}

			// Reached only for non-evaluation details; an invalid result opens the window once and
			// is then replaced by the re-check.
			var checkResult = CheckLicense(_licenseDetails);
			if (!checkResult.IsValid && allowShowEntryWindow)
			{
				EntryWindow.Show(this, _mainWindowHandle, null, _licenseServerLeaseRequired);
				checkResult = CheckCurrentLicense(false);
			}

			// Polling starts only after a valid server license, and StartPollingLicenseServer
			// still returns early unless a lease is required.
			if (checkResult.IsValid && !string.IsNullOrEmpty(_licenseDetails.ServerUrl))
			{
				StartPollingLicenseServer();
			}

			return checkResult;
		}

		private void tryPrepareDefaultsUsingAddressFile()
		{
			// A missing, unreadable or empty file leaves the details untouched; otherwise the URL
			// is stored with an empty user name.
			if (!LicenseManagerAddressFile.Exists())
			{
				return;
			}

			string serverUrl;
			try
			{
				serverUrl = LicenseManagerAddressFile.ReadContentAsString(null, false);
			}
			catch
			{
				// File locked; don't process it now.
				return;
			}

			if (serverUrl.IsEmptyOrNull())
			{
				return;
			}

			SetLicenseServerDetails(string.Empty, serverUrl);
		}

		internal string GetEvaluationMessage()
		{
			var expiryPendingMessage = new ExpiryPendingMessage(
				_licenseDetails == null || _licenseDetails.EvaluationExpiry == DateTime.MinValue ? CurrentDate.UtcNow.AddDays(30) : _licenseDetails.EvaluationExpiry, 
				DateTime.MaxValue);

			return expiryPendingMessage.EvaluationExpiryMessage.Message;
		}

		public void ClearLicenseDetails()
		{
			// Because the field becomes null, the next CheckCurrentLicense reloads whatever the
			// store then returns.
			_licenseDetails = null;
			_storageSystem.SaveLicenseDetails(_licenseDetails);
		}

		public void SetLicenseServerDetails(string serverUserName, string serverUrl)
		{
			stopPollingLicenseServer();

			// An empty name and MinValue dates force the next check to query the server. The
			// evaluation expiry is carried over, so switching license kinds cannot restart the
			// evaluation period.
			_licenseDetails = LicenseDetails.CreateForLicenseServer(
				serverUrl, 
				serverUserName, 
				string.Empty, 
				_licenseDetails == null ? DateTime.MinValue : _licenseDetails.EvaluationExpiry, 
				DateTime.MinValue, 
				DateTime.MinValue);

			_storageSystem.SaveLicenseDetails(_licenseDetails);
		}

		public void SetUserRegistrationDetails(string userName, string registrationKey)
		{
			stopPollingLicenseServer();

			// A null name or key is stored as empty, and the key is upper-cased before it is
			// saved.
			_licenseDetails = LicenseDetails.CreateForUser(userName ?? string.Empty,
				registrationKey == null ? string.Empty : registrationKey.ToUpper(),
				_licenseDetails == null ? DateTime.MinValue : _licenseDetails.EvaluationExpiry);

			_storageSystem.SaveLicenseDetails(_licenseDetails);
		}

		internal void SetEvaluationLicense()
		{
			stopPollingLicenseServer();

			// The first evaluation gets thirty days from now; any later call keeps the expiry
			// already recorded.
			_licenseDetails = LicenseDetails.CreateForUser(_evaluationLicense, string.Empty,
				_licenseDetails == null || _licenseDetails.EvaluationExpiry == DateTime.MinValue ? CurrentDate.UtcNow.AddDays(30) : _licenseDetails.EvaluationExpiry);

			_storageSystem.SaveLicenseDetails(_licenseDetails);
		}

		internal bool IsEvaluationLicenseAvailable()
		{
			// Available when there are no details, when the evaluation was never started
			// (MinValue), or when it has not yet expired.
			return _licenseDetails == null ||
			       _licenseDetails.EvaluationExpiry == DateTime.MinValue ||
			       _licenseDetails.EvaluationExpiry > CurrentDate.UtcNow;
		}
	}
}

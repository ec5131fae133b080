/*
 * Runs UserManager's licence check end to end against real storage: a registry key and an
 * application data folder, both named after a product name unique to each test instance and
 * deleted in Dispose. Every manager comes from newManager, which by default uses a protocol that
 * refuses every request. Only one test passes the HTTP protocol, and it points that protocol at a
 * closed local port. The tests cover starting and persisting the evaluation, refusing an
 * evaluation ended in either store, refusing entered keys, and licence server failures.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using JalsaLix.Model.Client;
using JalsaLix.Model.Client.RegistrationStorageSystems;
using Microsoft.Win32;
using Xunit;

namespace nCrunch.Tests.JalsaLix
{
    /// <summary>
    /// The licence check through UserManager, with its storage under a product name of its own
    /// (registry key and application data folder), removed afterwards.
    /// </summary>
    public class LicenseCheckTests : IDisposable
    {
        /// <summary>
        /// An instance field: xUnit builds a new instance for each test, so each test starts with
        /// no stored licence.
        /// </summary>
        private readonly string _product = "jalsalix_tests_" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // With false, there is no error when the test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + _product, false);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _product);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Each call builds a new manager, so a second manager shows what was persisted rather than
        /// what the first holds in memory.
        /// </summary>
        private UserManager newManager(ILicenseProtocol protocol = null)
        {
            var manager = new UserManager();
            manager.Initialise(IntPtr.Zero, _product, new byte[] { 1, 2 }, new DateTime(2017, 7, 12), StorageLevel.User, protocol ?? new RefusingProtocol(), false);
            return manager;
        }

        /// <summary>
        /// An evaluation record is a user licence with the evaluation name, string.Empty as its
        /// second field, and the given expiry.
        /// </summary>
        private static LicenseDetails evaluation(DateTime expiry) => LicenseDetails.CreateForUser("Evaluation License", string.Empty, expiry);

        [Fact]
        public void WithoutALicenceTheEvaluationIsOfferedAndThenRunsThirtyDaysFromBothStores()
        {
            var manager = newManager();
            // With nothing stored the check fails, and its message mentions the evaluation.
            var result = manager.CheckCurrentLicense(false);
            Assert.False(result.IsValid);
            Assert.Contains("evaluation", result.Message);

            manager.ForceEvaluationModeIfAvailable();
            Assert.True(manager.CheckCurrentLicense(false).IsValid);

            // A new manager reads only the stores, so its validity proves the evaluation was
            // saved.
            var fresh = newManager().CheckCurrentLicense(false);
            Assert.True(fresh.IsValid);
            Assert.EndsWith("30 days", fresh.Message);
            // Both stores hold the expiry, no more than 5 minutes short of 30 days from now, so
            // either store alone records when the evaluation ends.
            foreach (var store in new IRegistrationStorageSystem[] { new RegistryStorageSystem(_product, StorageLevel.User), new UserDataStorageSystem(_product, StorageLevel.User) })
                Assert.InRange(store.LicenseDetails.EvaluationExpiry, DateTime.UtcNow.AddDays(30).AddMinutes(-5), DateTime.UtcNow.AddDays(30));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnEndedEvaluationInEitherStoreIsRefusedAndNeverRestarted(bool endedInRegistry)
        {
            // One store gets an evaluation that ended a day ago and the other one with ten days
            // left; in both orders the ended one decides the result.
            IRegistrationStorageSystem registry = new RegistryStorageSystem(_product, StorageLevel.User);
            IRegistrationStorageSystem userData = new UserDataStorageSystem(_product, StorageLevel.User);
            (endedInRegistry ? registry : userData).SaveLicenseDetails(evaluation(DateTime.UtcNow.AddDays(-1)));
            (endedInRegistry ? userData : registry).SaveLicenseDetails(evaluation(DateTime.UtcNow.AddDays(10)));

            var manager = newManager();
            Assert.Equal("The evaluation period for this product has ended", manager.CheckCurrentLicense(false).Message);
            // Neither forcing the evaluation again nor removing the licence brings it back, on
            // this manager or on a new one.
            manager.ForceEvaluationModeIfAvailable();
            manager.RemoveLicense();
            Assert.False(manager.CheckCurrentLicense(false).IsValid);
            Assert.False(newManager().CheckCurrentLicense(false).IsValid);
        }

        [Theory]
        [InlineData("Jane Doe", "ABCD-EFGH-IJKL-MNOP")]
        [InlineData("Evaluation License", "0")]
        [InlineData("", "ABCD")]
        [InlineData("Jane Doe", "")]
        public void AnEnteredKeyIsRefusedAndRemovingItReturnsToTheEvaluation(string name, string key)
        {
            // The evaluation is started first, so a valid state exists before the key is entered;
            // the cases cover a well-formed key, the evaluation's own name, an empty name and an
            // empty key.
            var manager = newManager();
            manager.ForceEvaluationModeIfAvailable();

            manager.SetUserRegistrationDetails(name, key);
            Assert.False(manager.CheckCurrentLicense(false).IsValid);
            // The refused key is persisted: a new manager reads it and is invalid too.
            Assert.False(newManager().CheckCurrentLicense(false).IsValid);

            manager.RemoveLicense();
            // Removing the key falls back to the evaluation stored by
            // ForceEvaluationModeIfAvailable above.
            Assert.True(newManager().CheckCurrentLicense(false).IsValid);
        }

        [Fact]
        public void ALicenceServerThatRefusesOrCannotBeReachedGivesNoLicence()
        {
            var refused = newManager();
            // This manager uses RefusingProtocol, so the message comes straight from QueryServer
            // and the URL is never contacted.
            refused.SetLicenseServerDetails("jane", "http://licenses.invalid");
            Assert.Equal("No licenses are available", refused.CheckCurrentLicense(false).Message);

            // Binding port 0 makes the OS pick a free port, which is then closed again so that a
            // connection to it is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // HttpLicenseProtocol really connects, and the refused connection surfaces as this
            // message rather than as an exception.
            var unreachable = newManager(new HttpLicenseProtocol());
            unreachable.SetLicenseServerDetails("jane", "http://127.0.0.1:" + closedPort);
            var result = unreachable.CheckCurrentLicense(false);
            Assert.False(result.IsValid);
            Assert.Equal("Unable to connect to the specified license server", result.Message);
        }

        /// <summary>
        /// A licence server that refuses every request.
        /// </summary>
        private class RefusingProtocol : ILicenseProtocol
        {
            /// <summary>
            /// Gives the same refusal whatever the arguments, and PollServer always reports the
            /// licence as in use.
            /// </summary>
            public LicenseTryAllocateResponseMessage QueryServer(string serverUserName, DateTime applicableLicensesStartDate, string productAuthenticationData, string serverUrl, bool leaseRequired, string machineName, string loginName)
                => new LicenseTryAllocateResponseMessage("No licenses are available");

            public LicensePollResponseMessage PollServer(string serverUserName, string serverUrl, string machineName, string loginName)
                => new LicensePollResponseMessage(LicensePollResult.LicenseInUse);
        }
    }
}

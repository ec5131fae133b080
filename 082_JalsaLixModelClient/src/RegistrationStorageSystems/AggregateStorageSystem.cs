/*
 * Combines several registration stores into one. Saves go to every subsystem, while reads come
 * from a single chosen subsystem. On the first read of LicenseDetails it picks, among subsystems
 * whose details are readable and non-null, the one with the earliest evaluation expiry, or the
 * first subsystem if none qualify. That result is cached for later reads. Exceptions from a
 * subsystem are swallowed, so a failing store never stops a save or a read.
 */
using System;
using System.Linq;

namespace JalsaLix.Model.Client.RegistrationStorageSystems
{
    class AggregateStorageSystem : IRegistrationStorageSystem
    {
        private IRegistrationStorageSystem[] _subsystems;
        private LicenseDetails _licenseDetails;
        private bool _dataLoaded;

        /// <summary>
        /// Reads need at least one subsystem: with an empty array, First throws when no subsystem
        /// has data.
        /// </summary>
        public AggregateStorageSystem(params IRegistrationStorageSystem[] subsystems)
        {
            _subsystems = subsystems;
        }

        public void SaveLicenseDetails(LicenseDetails licenseDetails)
        {
            // A failure in one subsystem is ignored so the remaining ones are still written.
            foreach (var subsystem in _subsystems)
            {
                try
                {
                    subsystem.SaveLicenseDetails(licenseDetails);
                }
                catch { }
            }
        }

        private void ensureDataIsLoadedFromSubsystems()
        {
            if (_dataLoaded)
                return;

            var preferredSubsystem = getPreferredSubsystem();
            try
            {
                _licenseDetails = preferredSubsystem.LicenseDetails;
            }
            catch
            {
                _licenseDetails = null;
            }
            // This is set even when the read threw, so a null result is cached and the subsystems
            // are not asked again.
            _dataLoaded = true;
        }

        private IRegistrationStorageSystem getPreferredSubsystem()
        {
            var subsystemsWithData = _subsystems.Where(subsystemHasData).ToArray();

            if (subsystemsWithData.Length == 0)
                return _subsystems.First();

            // If two subsystems expire in 5 and 30 days, the 5-day one is chosen, and ties keep
            // their array order.
            return subsystemsWithData.OrderBy(getExpirySafely).First();
        }

        private bool subsystemHasData(IRegistrationStorageSystem storageSystem)
        {
            try
            {
                return storageSystem.LicenseDetails != null;
            }
            catch
            {
                return false;
            }
        }

        private DateTime getExpirySafely(IRegistrationStorageSystem storageSystem)
        {
            try
            {
                if (storageSystem.LicenseDetails == null)
                    return DateTime.MaxValue;

                // MinValue counts as having no expiry, so such details sort after any with a real
                // date.
                return storageSystem.LicenseDetails.EvaluationExpiry == DateTime.MinValue ? DateTime.MaxValue : storageSystem.LicenseDetails.EvaluationExpiry;
            }
            catch
            {
                return DateTime.MaxValue;
            }
        }

        public LicenseDetails LicenseDetails
        {
            get
            {
                ensureDataIsLoadedFromSubsystems();
                return _licenseDetails;
            }
        }
    }
}

using System;

namespace NCrunch.LicenseServer.Web.Models
{
    public enum LicenseStatus
    {
        Valid,
        Invalid
    }

    /// <summary>
    /// Who holds a licence and for how long.
    /// </summary>
    public class LicenseLease
    {
        public string ServerUserName { get; set; }
        public string MachineName { get; set; }
        public DateTime LeaseStartDate { get; set; }
        public DateTime LeaseEndDate { get; set; }
    }

    /// <summary>
    /// A licence on file at the licence server, with its current lease (null when never leased).
    /// </summary>
    public class ManagedLicense
    {
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public LicenseStatus Status { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime MaintenanceExpiry { get; set; }
        public LicenseLease Lease { get; set; }

        /// <summary>
        /// A lease whose end date has passed no longer holds the licence.
        /// </summary>
        public bool IsLeased()
        {
            return Lease != null && Lease.LeaseEndDate > DateTime.Now;
        }

        public bool IsExpired()
        {
            return ExpiryDate <= DateTime.Now;
        }

        /// <summary>
        /// An expired licence is outside its maintenance period whatever the maintenance date says.
        /// </summary>
        public bool IsWithinMaintenancePeriod()
        {
            return !IsExpired() && MaintenanceExpiry > DateTime.Now;
        }
    }
}

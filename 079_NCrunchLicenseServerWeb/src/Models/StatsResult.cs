/*
 * Holds licence counts as plain settable integers. Nothing here computes or cross-checks them, so
 * whoever fills an instance decides whether the totals agree with their leased, available and
 * maintenance-period splits.
 */
namespace NCrunch.LicenseServer.Web.Models
{
    /// <summary>
    /// Licence counts shown by the "Stats" view.
    /// </summary>
    public class StatsResult
    {
        public int TotalLicenses { get; set; }
        public int LeasedLicenses { get; set; }
        public int AvailableLicenses { get; set; }
        public int ExpiredLicenses { get; set; }
        public int TotalLicensesWithinMaintenancePeriod { get; set; }
        public int TotalLicensesOutsideMaintenancePeriod { get; set; }
        public int AvailableLicensesWithinMaintenancePeriod { get; set; }
        public int AvailableLicensesOutsideMaintenancePeriod { get; set; }
        public int LeasedLicensesWithinMaintenancePeriod { get; set; }
        public int LeasedLicensesOutsideMaintenancePeriod { get; set; }
    }
}

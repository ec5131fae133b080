/*
 * Reports license usage to the admin as a page of counts by lease, expiry and maintenance state,
 * and as a CSV download of every license. Both actions take the license manager's lock before
 * reading the list and release it in a finally block. The list is therefore read as one snapshot,
 * and the lock is freed even if building the result throws.
 */
using System.Linq;
using System.Text;
using System.Web.Mvc;
using NCrunch.LicenseServer.Web.Models;
using NCrunch.LicenseServer.Web.Tools;

namespace NCrunch.LicenseServer.Web.Controllers
{
    public class StatsController : Controller
    {
        [HttpGet]
        [Secure]
        public ViewResult Index()
        {
            LicenseManager.Instance.Lock();
            try
            {
                var licenses = LicenseManager.Instance.GetLicenses();

                // The counts overlap rather than split the list: a license can be both leased and
                // within maintenance. Available counts only licenses that are neither leased nor
                // expired, and every outside-maintenance count drops expired licenses. For
                // example, an unleased, expired license outside maintenance adds 1 to
                // TotalLicenses and ExpiredLicenses and to no other count.
                var model = new StatsResult
                    {
                        TotalLicenses = licenses.Count,

                        LeasedLicenses = licenses.Count(l => l.IsLeased()),

                        AvailableLicenses = licenses.Count(l => !l.IsLeased() && !l.IsExpired()),
                        ExpiredLicenses = licenses.Count(l => l.IsExpired()),

                        TotalLicensesWithinMaintenancePeriod = licenses.Count(l => l.IsWithinMaintenancePeriod()),
                        TotalLicensesOutsideMaintenancePeriod = licenses.Count(l => !l.IsWithinMaintenancePeriod() && !l.IsExpired()),

                        AvailableLicensesWithinMaintenancePeriod = licenses.Count(l => !l.IsLeased() && l.IsWithinMaintenancePeriod()),
                        AvailableLicensesOutsideMaintenancePeriod = licenses.Count(l => !l.IsLeased() && !l.IsWithinMaintenancePeriod() && !l.IsExpired()),

                        LeasedLicensesWithinMaintenancePeriod = licenses.Count(l => l.IsLeased() && l.IsWithinMaintenancePeriod()),
                        LeasedLicensesOutsideMaintenancePeriod = licenses.Count(l => l.IsLeased() && !l.IsWithinMaintenancePeriod() && !l.IsExpired()),
                    };

                return View("Stats", model);
            }
            finally
            {
                LicenseManager.Instance.Unlock();
            }
        }

        [HttpGet]
        [Secure]
        public FileContentResult ExportCsv()
        {
            LicenseManager.Instance.Lock();
            try
            {
                var licenses = LicenseManager.Instance.GetLicenses();
                // The CSV text is built and encoded as UTF-8 while the lock is held, and the file
                // name argument makes MVC send it as an attachment named LicenseData.csv.
                return File(Encoding.UTF8.GetBytes(constructExportCsv(licenses)), "application/octet-stream", "LicenseData.csv");
            }
            finally
            {
                LicenseManager.Instance.Unlock();
            }
        }

        /// <summary>
        /// Writes a header row of thirteen column names, then one row per license in list order,
        /// with each row closed by EndLine.
        /// </summary>
        private string constructExportCsv(System.Collections.Generic.IList<ManagedLicense> licenses)
        {
            var csvBuilder = new CsvBuilder();

            csvBuilder.AddValue("License Name");
            csvBuilder.AddValue("License Key");
            csvBuilder.AddValue("Status");
            csvBuilder.AddValue("Issued");
            csvBuilder.AddValue("Expires");
            csvBuilder.AddValue("Maintenance Expires");

            csvBuilder.AddValue("Is Expired");
            csvBuilder.AddValue("Is Within Maintenance Period");

            csvBuilder.AddValue("Is Leased");
            csvBuilder.AddValue("Leased To ID");
            csvBuilder.AddValue("Leased To Machine");
            csvBuilder.AddValue("Lease Start");
            csvBuilder.AddValue("Lease End");

            csvBuilder.EndLine();

            foreach (var license in licenses)
            {
                csvBuilder.AddValue(license.LicenseName);
                csvBuilder.AddValue(license.LicenseKey);
                csvBuilder.AddValue(license.Status.ToString());
                csvBuilder.AddValue(license.IssueDate.ToString());
                csvBuilder.AddValue(license.ExpiryDate.ToString());
                csvBuilder.AddValue(license.MaintenanceExpiry.ToString());

                // These methods return bool, since they also serve as Count predicates above, so
                // the cells read True or False.
                csvBuilder.AddValue(license.IsExpired().ToString());
                csvBuilder.AddValue(license.IsWithinMaintenancePeriod().ToString());

                csvBuilder.AddValue(license.IsLeased().ToString());
                // The four lease columns are written only for leased licenses, so rows for
                // unleased ones end after the Is Leased value.
                if (license.IsLeased())
                {
                    // The Leased To ID column takes the lease's ServerUserName.
                    csvBuilder.AddValue(license.Lease.ServerUserName);
                    csvBuilder.AddValue(license.Lease.MachineName);
                    csvBuilder.AddValue(license.Lease.LeaseStartDate.ToString());
                    csvBuilder.AddValue(license.Lease.LeaseEndDate.ToString());
                }

                csvBuilder.EndLine();
            }

            return csvBuilder.GetCsvString();
        }
    }
}

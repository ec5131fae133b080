/*
 * Keeps one LicenseDb for the application, loaded from App_Data/Licenses.xml on the first read of
 * Instance. A static lock ensures that concurrent first reads load it only once. Lock and Unlock
 * wrap Monitor on a per-instance object, so a caller must pair them on the same thread.
 */
using System.Collections.Generic;
using System.Threading;
using System.Web.Hosting;
using NCrunch.LicenseServer.Web.Models;

namespace NCrunch.LicenseServer.Web.Tools
{
    /// <summary>
    /// The licences on file (App_Data/Licenses.xml), loaded once per application. Lock/Unlock give a
    /// caller one consistent view of the licence list.
    /// </summary>
    public class LicenseManager
    {
        private static LicenseManager instance;
        private static readonly object instanceLock = new object();
        private readonly object _syncRoot = new object();

        private LicenseManager(LicenseDb licenseDb)
        {
            LicenseDb = licenseDb;
        }

        public static LicenseManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new LicenseManager(LicenseDb.Load(HostingEnvironment.MapPath("~/App_Data/Licenses.xml")));
                    return instance;
                }
            }
        }

        public LicenseDb LicenseDb { get; private set; }

        public void Lock()
        {
            Monitor.Enter(_syncRoot);
        }

        public void Unlock()
        {
            Monitor.Exit(_syncRoot);
        }

        public IList<ManagedLicense> GetLicenses()
        {
            // Returns the stored list itself, not a copy, so changes made through it are what
            // LicenseDb.Save writes.
            return LicenseDb.Licenses;
        }
    }
}

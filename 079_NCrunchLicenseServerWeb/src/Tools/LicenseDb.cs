using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using NCrunch.LicenseServer.Web.Models;

namespace NCrunch.LicenseServer.Web.Tools
{
    /// <summary>
    /// The licence server's data file (XML): the admin password hash, the settings and the licences.
    /// </summary>
    public class LicenseDb
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(LicenseDb));
        private readonly object _saveLock = new object();

        public LicenseDb()
        {
            Licenses = new List<ManagedLicense>();
        }

        public string AdminPasswordHash { get; set; }
        public bool UseLoginNameForServerUserName { get; set; }
        public List<ManagedLicense> Licenses { get; set; }

        [XmlIgnore]
        public string FilePath { get; private set; }

        public static LicenseDb Load(string filePath)
        {
            var db = new LicenseDb();
            if (File.Exists(filePath))
            {
                using (var stream = File.OpenRead(filePath))
                    db = (LicenseDb)serializer.Deserialize(stream);
            }
            db.FilePath = filePath;

            // No admin password has been set yet: until the admin sets one under Settings, the
            // password is empty.
            if (string.IsNullOrEmpty(db.AdminPasswordHash))
                db.AdminPasswordHash = PasswordHash.CreateHash(string.Empty);

            return db;
        }

        public void Save()
        {
            lock (_saveLock)
            {
                using (var stream = File.Create(FilePath))
                    serializer.Serialize(stream, this);
            }
        }
    }
}

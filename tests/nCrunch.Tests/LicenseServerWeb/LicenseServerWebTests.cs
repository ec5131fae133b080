/*
 * Runs the licence server's admin web site as a real process and tests it over HTTP. The fixture
 * is shared by every test in the class. It finds the repository by walking up from the test
 * binaries, copies the site to a temporary folder so edits to its data file stay there, starts a
 * web server script on a free loopback port and waits until the login page answers. Send returns
 * the status, Location, Content-Disposition and body for any status, without following redirects.
 * LogIn returns the cookies from a POST to /login, and tests that change the password set it back
 * to empty for the others.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace nCrunch.Tests.LicenseServerWeb
{
    /// <summary>
    /// Starts the licence server's admin site once, from a temporary copy of 079's Site folder (so the shipped data
    /// file stays as it is), under the xsp4 stand-in on 127.0.0.1 with a free port.
    /// </summary>
    public class LicenseServerWebFixture : IDisposable
    {
        private readonly Process _server;

        public LicenseServerWebFixture()
        {
            var repo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the base directory until a folder holding 079_NCrunchLicenseServerWeb
            // is found; at the file system root Parent becomes null and the loop throws
            // NullReferenceException.
            while (!Directory.Exists(Path.Combine(repo.FullName, "079_NCrunchLicenseServerWeb")))
                repo = repo.Parent;

            SiteRoot = Path.Combine(Path.GetTempPath(), "LicenseServerWeb-" + Guid.NewGuid().ToString("N"));
            copyDirectory(Path.Combine(repo.FullName, "079_NCrunchLicenseServerWeb", "Site"), SiteRoot);

            // Port 0 lets the OS pick a free port, and the listener closes at once so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port;

            // The script is run through /bin/sh with UseShellExecute false, so _server is the
            // process that Dispose kills.
            _server = Process.Start(new ProcessStartInfo("/bin/sh",
                $"\"{Path.Combine(repo.FullName, "stubs", "Xsp4", "xsp4")}\" --address 127.0.0.1 --port {port} --root \"{SiteRoot}\" --nonstop") { UseShellExecute = false });

            // Polls every 500 ms until GET /login answers 200. Send turns HTTP error statuses into
            // results, so only failures with no response, such as a refused connection, raise
            // WebException here. Those are swallowed only within 90 s and while the server runs;
            // after that the exception escapes and the fixture fails.
            for (var started = DateTime.Now; ; Thread.Sleep(500))
            {
                try
                {
                    if (Send("GET", "/login", null, new CookieContainer()).Status == 200)
                        break;
                }
                catch (WebException) when (DateTime.Now - started < TimeSpan.FromSeconds(90) && !_server.HasExited)
                {
                }
            }
        }

        public string SiteRoot { get; }
        public string BaseUrl { get; }
        /// <summary>
        /// The data file of the temporary copy, which tests read to see what the settings pages
        /// stored.
        /// </summary>
        public string DataFile => Path.Combine(SiteRoot, "App_Data", "Licenses.xml");

        /// <summary>
        /// A null form sends no body; otherwise the form goes as a UTF-8 url-encoded body. The
        /// cookie container is read and updated on each call, which is how a login session carries
        /// across requests.
        /// </summary>
        public (int Status, string Location, string ContentDisposition, string Body) Send(string method, string path, string form, CookieContainer cookies)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            request.Proxy = null;
            // Redirects are not followed, so tests can assert where a redirect points, such as
            // /login or /settings.
            request.AllowAutoRedirect = false;
            request.CookieContainer = cookies;
            if (form != null)
            {
                var body = Encoding.UTF8.GetBytes(form);
                request.ContentType = "application/x-www-form-urlencoded";
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                // Error statuses arrive as a WebException carrying the response, and that response
                // is returned like any other.
                response = (HttpWebResponse)e.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return ((int)response.StatusCode, response.Headers["Location"], response.Headers["Content-Disposition"], reader.ReadToEnd());
        }

        /// <summary>
        /// The login answer itself is ignored; whether the password worked shows only when the
        /// returned cookies are used.
        /// </summary>
        public CookieContainer LogIn(string password)
        {
            var cookies = new CookieContainer();
            Send("POST", "/login", "password=" + Uri.EscapeDataString(password), cookies);
            return cookies;
        }

        public void Dispose()
        {
            // Kill only while the process runs; then wait up to 10 s before deleting the copied
            // site.
            if (!_server.HasExited)
                _server.Kill();
            _server.WaitForExit(10000);
            Directory.Delete(SiteRoot, true);
        }

        /// <summary>
        /// Recursive copy of files and then subfolders into the new folder; File.Copy throws if a
        /// target file already exists.
        /// </summary>
        private static void copyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var directory in Directory.GetDirectories(from))
                copyDirectory(directory, Path.Combine(to, Path.GetFileName(directory)));
        }
    }

    public class LicenseServerWebTests : IClassFixture<LicenseServerWebFixture>
    {
        private readonly LicenseServerWebFixture _site;

        public LicenseServerWebTests(LicenseServerWebFixture site)
        {
            _site = site;
        }

        [Fact]
        public void AdminPagesNeedTheAdminPasswordWhichStartsEmpty()
        {
            // With no cookie, /stats/ answers with a redirect to the login page.
            Assert.StartsWith("/login", _site.Send("GET", "/stats/", null, new CookieContainer()).Location);

            // Cookies from a wrong password still get redirected.
            var refused = _site.LogIn("wrong");
            Assert.StartsWith("/login", _site.Send("GET", "/stats/", null, refused).Location);

            Assert.Equal(200, _site.Send("GET", "/stats/", null, _site.LogIn("")).Status);
        }

        [Theory]
        [InlineData("TotalLicenses", 4)]
        [InlineData("LeasedLicenses", 1)]
        [InlineData("AvailableLicenses", 2)]
        [InlineData("ExpiredLicenses", 1)]
        [InlineData("TotalLicensesWithinMaintenancePeriod", 2)]
        [InlineData("TotalLicensesOutsideMaintenancePeriod", 1)]
        [InlineData("AvailableLicensesWithinMaintenancePeriod", 1)]
        [InlineData("AvailableLicensesOutsideMaintenancePeriod", 1)]
        [InlineData("LeasedLicensesWithinMaintenancePeriod", 1)]
        [InlineData("LeasedLicensesOutsideMaintenancePeriod", 0)]
        public void StatsCountsTheLicensesOnFile(string count, int expected)
        {
            // Counts come from the copied data file, each rendered as an element with the count's
            // name as id, such as id="LeasedLicenses">1<. They add up: leased 1 + available 2 +
            // expired 1 = total 4, within maintenance 1 + 1 = 2 and outside 0 + 1 = 1.
            var page = _site.Send("GET", "/stats/", null, _site.LogIn("")).Body;

            Assert.Contains($"id=\"{count}\">{expected}<", page);
        }

        [Fact]
        public void ExportCsvDownloadsOneLinePerLicenseWithTheLeaseHolder()
        {
            var csv = _site.Send("GET", "/stats/ExportCsv", null, _site.LogIn(""));

            Assert.Contains("LicenseData.csv", csv.ContentDisposition);
            // A header line plus one line per licence, four in all, matching TotalLicenses.
            var lines = csv.Body.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(5, lines.Length);
            Assert.StartsWith("License Name,License Key,Status,", lines[0]);
            // The leased licence's row holds True followed by the holder's login and machine.
            Assert.Contains(",True,alice,DEV-01,", lines.Single(l => l.StartsWith("Team A,")));
            Assert.EndsWith(",True,False,False", lines.Single(l => l.StartsWith("Team C,")));
        }

        [Theory]
        [InlineData("wrong", "new", "new", "1")]
        [InlineData("", "new", "other", "2")]
        public void ChangePasswordRefusesAWrongOldPasswordThenMismatchedNewOnes(string oldPassword, string newPassword, string confirmed, string code)
        {
            // The redirect carries a result code, 1 for a wrong old password and 2 for a
            // mismatched confirmation; in both cases logging in with the empty password still
            // works afterwards.
            var result = changePassword(_site.LogIn(""), oldPassword, newPassword, confirmed);

            Assert.Equal("/settings/?changePasswordResult=" + code, result.Location);
            Assert.Equal(200, _site.Send("GET", "/stats/", null, _site.LogIn("")).Status);
        }

        [Fact]
        public void ChangePasswordReplacesTheAdminPassword()
        {
            var result = changePassword(_site.LogIn(""), "", "s3cret", "s3cret");
            // The finally block sets the password back to empty even if an assertion fails,
            // because the other tests sharing the fixture log in with an empty one.
            try
            {
                Assert.Equal("/settings/?changePasswordResult=0", result.Location);
                // Once the password has changed, the empty password no longer grants access.
                Assert.StartsWith("/login", _site.Send("GET", "/stats/", null, _site.LogIn("")).Location);
                Assert.Equal(200, _site.Send("GET", "/stats/", null, _site.LogIn("s3cret")).Status);
            }
            finally
            {
                changePassword(_site.LogIn("s3cret"), "s3cret", "", "");
            }
        }

        [Theory]
        [InlineData("useLoginNameForServerUserName=1", true)]
        [InlineData("", false)]
        public void ChangeSettingsStoresTheFlag(string form, bool stored)
        {
            // An empty form carries no checkbox value and stores false; the flag is checked both
            // in the data file and in the checked attribute of the settings page.
            var cookies = _site.LogIn("");

            Assert.Equal("/settings/?changeSettingsResult=0", _site.Send("POST", "/settings/ChangeSettings", form, cookies).Location);
            Assert.Contains($"<UseLoginNameForServerUserName>{stored.ToString().ToLower()}</UseLoginNameForServerUserName>", File.ReadAllText(_site.DataFile));
            Assert.Equal(stored, _site.Send("GET", "/settings/", null, cookies).Body.Contains("checked=\"checked\""));
        }

        /// <summary>
        /// Each value is escaped with Uri.EscapeDataString, so characters like &amp; or = cannot
        /// split the form into extra fields.
        /// </summary>
        private (int Status, string Location, string ContentDisposition, string Body) changePassword(CookieContainer cookies, string oldPassword, string newPassword, string confirmed)
        {
            return _site.Send("POST", "/settings/ChangePassword",
                $"oldPassword={Uri.EscapeDataString(oldPassword)}&newPassword={Uri.EscapeDataString(newPassword)}&newPasswordConfirmed={Uri.EscapeDataString(confirmed)}", cookies);
        }
    }
}

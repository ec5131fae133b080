/*
 * Serves the login form on GET. On POST it checks the submitted password against the admin hash
 * held by the licence manager: a wrong password shows the form again with a message, and a right
 * one sets the admin forms-authentication cookie and redirects.
 */
using System.Web.Mvc;
using NCrunch.LicenseServer.Web.Tools;

namespace NCrunch.LicenseServer.Web.Controllers
{
    /// <summary>
    /// Admin login: the admin password is checked against the hash in the licence data file.
    /// </summary>
    public class LoginController : Controller
    {
        public const string AdminUserName = "admin";

        [HttpGet]
        public ViewResult Index()
        {
            return View("Login");
        }

        [HttpPost]
        public ActionResult Index(string password, string returnUrl)
        {
            if (!PasswordHash.ValidatePassword(password, LicenseManager.Instance.LicenseDb.AdminPasswordHash))
            {
                ViewData["Message"] = "The password you entered was incorrect";
                return View("Login");
            }

            new ControllerData(this).SetFormsAuthenticationCookie(AdminUserName, false);
            // Url.IsLocalUrl rejects a null, empty or absolute off-site returnUrl, and the user
            // then lands on /stats/ instead.
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/stats/");
        }
    }
}

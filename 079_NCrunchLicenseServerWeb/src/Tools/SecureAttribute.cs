using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace NCrunch.LicenseServer.Web.Tools
{
    /// <summary>
    /// Admin-only action: a request without the admin's forms-authentication cookie is sent to the
    /// login page, which returns it here after a good password.
    /// </summary>
    public class SecureAttribute : AuthorizeAttribute
    {
        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            filterContext.Result = new RedirectResult(FormsAuthentication.LoginUrl + "?ReturnUrl=" + HttpUtility.UrlEncode(filterContext.HttpContext.Request.RawUrl));
        }
    }
}

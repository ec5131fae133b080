using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace NCrunch.LicenseServer.Web
{
    /// <summary>
    /// The site's application class (Site/Global.asax): routes /{controller}/{action}, Stats by default.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Stats", action = "Index" });
        }
    }
}

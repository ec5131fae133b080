/*
 * Maps the IControllerData operations onto the controller's current HTTP request and response and
 * onto ASP.NET forms authentication. Each member reads Controller.HttpContext at the moment of the
 * call, so an instance follows whatever request its controller is handling. Cookies are read from
 * the request and written to the response.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace NCrunch.LicenseServer.Web.Tools
{
    /// <summary>
    /// IControllerData over the controller's web context and ASP.NET forms authentication.
    /// </summary>
    public class ControllerData : IControllerData
    {
        public ControllerData(Controller controller)
        {
            Controller = controller;
        }

        public Controller Controller { get; set; }

        private HttpRequestBase request
        {
            get { return Controller.HttpContext.Request; }
        }

        private HttpResponseBase response
        {
            get { return Controller.HttpContext.Response; }
        }

        public string UserIpAddress
        {
            get { return request.UserHostAddress; }
        }

        public string BaseUrl
        {
            // Joins the scheme, host and port with the application path minus its trailing slash.
            // For an application at the site root, ApplicationPath "/" trims to empty, so nothing
            // is appended.
            get { return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/'); }
        }

        public string UrlReferrer
        {
            get { return request.UrlReferrer == null ? null : request.UrlReferrer.ToString(); }
        }

        public NameValueCollection FormData
        {
            get { return request.Form; }
        }

        public void WriteToResponse(string text)
        {
            response.Write(text);
        }

        public void SetCookie(string name, string value, TimeSpan? lifespan)
        {
            var cookie = new HttpCookie(name, value);
            // Without a lifespan no expiry is set, so the browser keeps the cookie only for its
            // session.
            if (lifespan.HasValue)
                cookie.Expires = DateTime.Now + lifespan.Value;
            response.Cookies.Add(cookie);
        }

        public void ClearFormsAuthenticationCookie()
        {
            FormsAuthentication.SignOut();
        }

        public void SetFormsAuthenticationCookie(string userName, bool isPersistent)
        {
            FormsAuthentication.SetAuthCookie(userName, isPersistent);
        }

        public string GetWebsiteRootPath()
        {
            return Controller.Server.MapPath("~");
        }

        public string GetCookie(string name)
        {
            var cookie = request.Cookies[name];
            return cookie == null ? null : cookie.Value;
        }

        public void UpdateCookie(string name, string value)
        {
            // Reuses the request's cookie when it exists and otherwise starts a new one.
            // Cookies.Set replaces a response cookie of the same name rather than adding a second
            // one.
            var cookie = request.Cookies[name] ?? new HttpCookie(name);
            cookie.Value = value;
            response.Cookies.Set(cookie);
        }

        public void SetResponseCode(int code)
        {
            response.StatusCode = code;
        }
    }
}

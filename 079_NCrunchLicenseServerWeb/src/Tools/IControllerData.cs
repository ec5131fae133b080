/*
 * Declares the request and response operations a controller needs behind one interface, with the
 * owning Controller settable on it. These cover the client IP address, the base and referrer URLs,
 * posted form data, cookies, the forms authentication cookie, response text and the status code.
 */
using System.Collections.Specialized;
using System.Web.Mvc;

namespace NCrunch.LicenseServer.Web.Tools
{
    public interface IControllerData
    {
        string UserIpAddress { get; }
        string BaseUrl { get; }
        string UrlReferrer { get; }
        NameValueCollection FormData { get; }
        Controller Controller { get; set; }
        void WriteToResponse(string text);
        void SetCookie(string name, string value, System.TimeSpan? lifespan);
        void ClearFormsAuthenticationCookie();
        void SetFormsAuthenticationCookie(string userName, bool isPersistent);
        string GetWebsiteRootPath();
        string GetCookie(string name);
        void UpdateCookie(string name, string value);
        void SetResponseCode(int code);
    }
}

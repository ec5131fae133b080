<%@ Application Language="C#" Inherits="NCrunch.LicenseServer.Web.MvcApplication" %>

<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<!DOCTYPE html>
<html>
<head><title>License Server - Log in</title></head>
<body>
    <h1>License Server administration</h1>
    <p class="failureMessage"><%: ViewData["Message"] %></p>
    <form method="post" action="/login">
        <input type="hidden" name="returnUrl" value="<%: Request.QueryString["ReturnUrl"] %>" />
        Admin password: <input type="password" name="password" />
        <input type="submit" value="Log in" />
    </form>
</body>
</html>

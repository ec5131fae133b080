<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage<ChangeSettingsModel>" %>
<!DOCTYPE html>
<html>
<head><title>License Server - Settings</title></head>
<body>
    <p><a href="/stats/">Stats</a> | <a href="/settings/">Settings</a> | <a href="/stats/ExportCsv">Export CSV</a></p>
    <h1>Change admin password</h1>
    <p class="<%: Model.ChangePasswordResult.MessageClass %>"><%: Model.ChangePasswordResult.Message %></p>
    <form method="post" action="/settings/ChangePassword">
        Existing password: <input type="password" name="oldPassword" /><br />
        New password: <input type="password" name="newPassword" /><br />
        Confirm new password: <input type="password" name="newPasswordConfirmed" /><br />
        <input type="submit" value="Change password" />
    </form>
    <h1>Settings</h1>
    <p class="<%: Model.ChangeSettingsStyle %>"><%: Model.ChangeSettingsMessage %></p>
    <form method="post" action="/settings/ChangeSettings">
        <input type="checkbox" id="useLoginNameForServerUserName" name="useLoginNameForServerUserName" value="1" <%= Model.UseLoginNameForServerUserName ? "checked=\"checked\"" : "" %> />
        <label for="useLoginNameForServerUserName">Use the login name as the server user name</label><br />
        <input type="submit" value="Apply" />
    </form>
</body>
</html>

<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage<StatsResult>" %>
<!DOCTYPE html>
<html>
<head><title>License Server - Stats</title></head>
<body>
    <p><a href="/stats/">Stats</a> | <a href="/settings/">Settings</a> | <a href="/stats/ExportCsv">Export CSV</a></p>
    <h1>Licenses</h1>
    <table>
        <tr><td>Total</td><td id="TotalLicenses"><%: Model.TotalLicenses %></td></tr>
        <tr><td>Leased</td><td id="LeasedLicenses"><%: Model.LeasedLicenses %></td></tr>
        <tr><td>Available</td><td id="AvailableLicenses"><%: Model.AvailableLicenses %></td></tr>
        <tr><td>Expired</td><td id="ExpiredLicenses"><%: Model.ExpiredLicenses %></td></tr>
        <tr><td>Within maintenance period</td><td id="TotalLicensesWithinMaintenancePeriod"><%: Model.TotalLicensesWithinMaintenancePeriod %></td></tr>
        <tr><td>Outside maintenance period</td><td id="TotalLicensesOutsideMaintenancePeriod"><%: Model.TotalLicensesOutsideMaintenancePeriod %></td></tr>
        <tr><td>Available, within maintenance period</td><td id="AvailableLicensesWithinMaintenancePeriod"><%: Model.AvailableLicensesWithinMaintenancePeriod %></td></tr>
        <tr><td>Available, outside maintenance period</td><td id="AvailableLicensesOutsideMaintenancePeriod"><%: Model.AvailableLicensesOutsideMaintenancePeriod %></td></tr>
        <tr><td>Leased, within maintenance period</td><td id="LeasedLicensesWithinMaintenancePeriod"><%: Model.LeasedLicensesWithinMaintenancePeriod %></td></tr>
        <tr><td>Leased, outside maintenance period</td><td id="LeasedLicensesOutsideMaintenancePeriod"><%: Model.LeasedLicensesOutsideMaintenancePeriod %></td></tr>
    </table>
</body>
</html>

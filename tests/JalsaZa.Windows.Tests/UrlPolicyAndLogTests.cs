/*
 * Checks the site URL policy and the crash log format. IsTrusted must accept https on elroro.net
 * and its subdomains, ignoring host case and a trailing dot, and refuse look-alike hosts, plain
 * http and text that is no URL. The login, logout and dashboard checks must tell those pages apart
 * and refuse a dashboard path on another host. Logged lines are read back from the file with their
 * level tag and source.
 */
using Xunit;

namespace JalsaZa.Windows.Tests;

public class UrlPolicyAndLogTests
{
    [Fact]
    public void OnlyHttpsElroroHostsAreTrusted()
    {
        Assert.True(ElroroUrlPolicy.IsTrusted("https://elroro.net/auth/school_login.php"));
        Assert.True(ElroroUrlPolicy.IsTrusted("https://abc.elroro.net/dashboard/school/"));
        Assert.True(ElroroUrlPolicy.IsTrusted("https://ELRORO.net./page"));

        Assert.False(ElroroUrlPolicy.IsTrusted("https://evilelroro.net/"));
        Assert.False(ElroroUrlPolicy.IsTrusted("https://elroro.net.evil.com/"));
        Assert.False(ElroroUrlPolicy.IsTrusted("http://elroro.net/"));
        Assert.False(ElroroUrlPolicy.IsTrusted("not a url"));
    }

    [Fact]
    public void LoginLogoutAndDashboardPagesAreToldApart()
    {
        const string login = "https://elroro.net/auth/school_login.php";
        const string logout = "https://elroro.net/auth/school_logout.php";
        const string dashboard = "https://abc.elroro.net/dashboard/school/index.php";

        Assert.True(ElroroUrlPolicy.IsLogin(login));
        Assert.False(ElroroUrlPolicy.IsLogin(logout));
        Assert.True(ElroroUrlPolicy.IsLogout(logout));
        Assert.False(ElroroUrlPolicy.IsLogout(dashboard));
        Assert.True(ElroroUrlPolicy.IsDashboard(dashboard));
        Assert.False(ElroroUrlPolicy.IsDashboard(login));
        Assert.False(ElroroUrlPolicy.IsDashboard("https://evil.example/dashboard/school/"));
    }

    [Fact]
    public void CrashLoggerLinesReachTheLogFile()
    {
        CrashLogger.Info("Test", "informational line");
        CrashLogger.Exception("Test", new InvalidOperationException("broken state"));

        var log = File.ReadAllText(AppPaths.LogFile);
        Assert.Contains("[INFO] Test: informational line", log);
        // An exception line carries the full type name before its message.
        Assert.Contains("[ERROR] Test: System.InvalidOperationException: broken state", log);
    }
}

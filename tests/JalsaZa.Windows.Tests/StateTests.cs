/*
 * Checks how saved state picks the startup address and keeps the school name. A saved dashboard is
 * resumed unless an argument passes the URL policy. A home, cleared or corrupt state falls back to
 * the sign-in page.
 */
using Xunit;

namespace JalsaZa.Windows.Tests;

// One class, so one collection: these tests share the state file.
public class StateTests
{
    private const string Dashboard = "https://abc.elroro.net/dashboard/school/index.php";

    [Fact]
    public void StartupResumesTheSavedDashboardUnlessATrustedArgumentIsGiven()
    {
        AppStateStore.SaveLastUrl(Dashboard);

        // Both arguments fail the policy, one for its host and one for plain http, so the saved
        // page is returned.
        Assert.Equal(Dashboard, StartupResolver.Resolve(["https://evil.example/", "http://elroro.net/"]));
        // The trusted second argument wins over the saved page.
        Assert.Equal("https://elroro.net/students.php",
            StartupResolver.Resolve(["https://evil.example/", "https://elroro.net/students.php"]));
    }

    [Fact]
    public void StartupFallsBackToTheSignInPage()
    {
        AppStateStore.SaveLastUrl(ElroroUrlPolicy.HomeUrl);
        Assert.Equal(ElroroUrlPolicy.HomeUrl, StartupResolver.Resolve([]));

        AppStateStore.SaveLastUrl(Dashboard);
        AppStateStore.ClearLastUrl();
        Assert.Equal(ElroroUrlPolicy.HomeUrl, StartupResolver.Resolve([]));

        // A broken file must not throw out of Resolve.
        File.WriteAllText(AppPaths.StateFile, "{ not json");
        Assert.Equal(ElroroUrlPolicy.HomeUrl, StartupResolver.Resolve([]));
    }

    [Fact]
    public void SchoolNameIsRememberedAndPageTitlesAreRefused()
    {
        AppStateStore.SaveSchoolName("Nile Valley School");
        // A later address save must keep the stored name.
        AppStateStore.SaveLastUrl(Dashboard);
        Assert.Equal("Nile Valley School", AppStateStore.Load().SchoolName);

        Assert.False(AppStateStore.LooksLikePageTitle("Nile Valley School"));
        Assert.True(AppStateStore.LooksLikePageTitle("لوحة التحكم"));
        Assert.True(AppStateStore.LooksLikePageTitle("  Student   Affairs  "));
    }
}

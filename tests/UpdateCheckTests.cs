/*
 * Tests update offers by rewriting the site's latest.json and calling UpdateCheck.CheckOnce
 * directly. Every test first waits for the window's own offer, so its scheduled check cannot race
 * the later file writes. An offer is a toast whose launch argument opens the download URL.
 */
using Xunit;

namespace Jalradex.Tests;

[Collection("app")]
public class UpdateCheckTests(App app)
{
    [Fact]
    public void Start_offers_the_sites_newer_version_after_its_first_wait() => StartedChecking();

    [Fact]
    public async Task Newer_version_is_offered_once_with_its_download_link()
    {
        StartedChecking();
        await Check("{\"version\":\"2.0.0\",\"url\":\"http://127.0.0.1/Jalradex-2.0.0.exe\"}");
        // Running the check again before reading the toast exercises the offered-once rule.
        await UpdateCheck.CheckOnce();
        Assert.Contains("launch=\"open=http://127.0.0.1/Jalradex-2.0.0.exe\"", App.Toast("Version 2.0.0").Content.GetXml());
    }

    [Fact]
    public async Task No_offer_for_a_version_that_is_not_newer_or_a_reply_without_version_or_url()
    {
        StartedChecking();
        await Check("{\"version\":\"1.0.0\",\"url\":\"http://127.0.0.1/old.exe\"}");
        await Check("{\"url\":\"http://127.0.0.1/none.exe\"}");
        await Check("{\"version\":\"3.0.0\"}");
        Assert.Empty(App.Toasts("old.exe"));
        Assert.Empty(App.Toasts("none.exe"));
        Assert.Empty(App.Toasts("Version 3.0.0"));
    }

    /// <summary>The window's own check, 30 seconds after start, found stubs/site's 1.1.0; only then are other versions published.</summary>
    void StartedChecking() =>
        App.Until(() => App.Toasts("Version 1.1.0 is ready").Length == 1, Math.Max(1, (int)(app.Started.AddSeconds(40) - DateTime.Now).TotalSeconds));

    Task Check(string latest)
    {
        // CheckOnce reads the version file written here, so each call sees only this reply.
        File.WriteAllText(Path.Combine(app.Site, "site/desktop/latest.json"), latest);
        return UpdateCheck.CheckOnce();
    }
}

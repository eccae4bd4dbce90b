/*
 * AppSettings: the saved link, the server it belongs to, a damaged file, and the server rules.
 * Every test here and in the other classes shares the one settings file, so none run in parallel.
 */
using System.IO;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RigCard;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Each test starts with no settings file and with TestServer set, so Load resolves that server
    /// instead of the default.
    /// </summary>
    public SettingsTests()
    {
        File.Delete(AppSettings.FilePath);
        AppSettings.TestServer = "http://127.0.0.1:9";
    }

    /// <summary>
    /// Clearing TestServer lets later tests see the normal server.
    /// </summary>
    public void Dispose() => AppSettings.TestServer = null;

    [Fact]
    public void Save_then_Load_keeps_the_link_and_writes_no_clear_token()
    {
        new AppSettings { Token = "device-secret", DeviceName = "Rig", Interval = 120 }.Save();

        // The token is missing from the file's text, yet Load returns it below, so it is stored in
        // a form that Load can turn back.
        Assert.DoesNotContain("device-secret", File.ReadAllText(AppSettings.FilePath));
        var loaded = AppSettings.Load();
        Assert.Equal("device-secret", loaded.Token);
        Assert.Equal("Rig", loaded.DeviceName);
        Assert.Equal(120, loaded.Interval);
    }

    [Fact]
    public void Load_under_another_server_forgets_the_link()
    {
        new AppSettings { Token = "device-secret", Account = "me", Plan = "Pro" }.Save();
        // Changing the server between Save and Load makes the saved link belong to another server,
        // so the token and account are dropped and Server takes the current value.
        AppSettings.TestServer = "http://127.0.0.1:10";

        var loaded = AppSettings.Load();
        Assert.False(loaded.IsLinked);
        Assert.Null(loaded.Account);
        Assert.Equal("http://127.0.0.1:10", loaded.Server);
    }

    [Fact]
    public void The_old_server_address_is_taken_over_without_a_relink()
    {
        // Clearing TestServer makes Load use DefaultServer; the saved link from the older address
        // is kept, but Server is replaced and Dashboard is cleared.
        AppSettings.TestServer = null;
        new AppSettings { Server = "https://previous-host.example/", Token = "device-secret", Dashboard = "https://previous-host.example/app" }.Save();

        var loaded = AppSettings.Load();
        Assert.Equal(AppSettings.DefaultServer, loaded.Server);
        Assert.Equal("device-secret", loaded.Token);
        Assert.Null(loaded.Dashboard);
    }

    [Fact]
    public void A_damaged_file_gives_defaults()
    {
        // The folder may be missing after the constructor's delete, so it is created before the
        // truncated JSON is written; Load then falls back to defaults under TestServer.
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(AppSettings.FilePath, "{ \"Server\": ");

        var loaded = AppSettings.Load();
        Assert.False(loaded.IsLinked);
        Assert.Equal("http://127.0.0.1:9", loaded.Server);
    }

    /// <summary>
    /// https is accepted for any host, but http only for loopback; other schemes and text that does
    /// not parse are rejected.
    /// </summary>
    [Theory]
    [InlineData("https://api.example.com", true)]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("http://api.example.com", false)]
    [InlineData("ftp://127.0.0.1", false)]
    [InlineData("not a url", false)]
    public void Only_https_or_loopback_http_servers_are_allowed(string url, bool allowed)
        => Assert.Equal(allowed, AppSettings.IsAllowedServer(url));

    /// <summary>
    /// The leading api. label and the path are removed, while the port is kept; a loopback address
    /// is unchanged, and text that does not parse comes back as it was.
    /// </summary>
    [Theory]
    [InlineData("https://api.example.com", "https://example.com")]
    [InlineData("https://api.example.com:8443/v1/", "https://example.com:8443")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080")]
    [InlineData("not a url", "not a url")]
    public void WebsiteFor_drops_the_api_host_prefix_and_the_path(string server, string site)
        => Assert.Equal(site, AppSettings.WebsiteFor(server));
}

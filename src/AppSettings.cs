/*
 * Holds the persisted settings and the device link. Load reads the JSON file and reconciles its
 * stored server with the current target. Token encrypts and decrypts through the Windows data
 * protection API. Save writes the whole object back by replacing the file. ForgetLink clears every
 * field tied to a link, and WebsiteFor derives a site address from a server URL.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RigCard;

/// <summary>
/// Local settings and the device link, stored as JSON in the user's roaming app data.
/// </summary>
internal sealed class AppSettings
{
    public const string DefaultServer = "https://api.telemetry-host.example";
    // Set by the `--server=` flag. Never stored.
    public static string? TestServer { get; set; }
    // The server's earlier address. Carried across so a rename needs no relink.
    private const string OldServer = "https://previous-host.example";

    // Only HTTPS servers are accepted, or plain HTTP on the loopback address.
    public static bool IsAllowedServer(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var server)
           && (server.Scheme == Uri.UriSchemeHttps
               || (server.Scheme == Uri.UriSchemeHttp && server.IsLoopback));

    /// <summary>Where settings live: %APPDATA%\RigCard.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RigCard");
    internal static string FilePath => Path.Combine(Folder, "settings.json");

    // Not a secret. Changing it logs everyone out.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RigCard device token v1");

    /// <summary>
    /// The initializer reads TestServer at construction, so the flag must be set before Load or new
    /// AppSettings runs, as Main does.
    /// </summary>
    public string Server { get; set; } = TestServer ?? DefaultServer;
    /// <summary>
    /// The serialized form of the token: base64 of the protected bytes.
    /// </summary>
    public string? ProtectedToken { get; set; }
    public string? DeviceName { get; set; }
    public string? Account { get; set; }
    public string? Plan { get; set; }
    public int Interval { get; set; }
    /// <summary>The account page URL.</summary>
    public string? Dashboard { get; set; }
    /// <summary>Set once the start-with-Windows prompt has been shown.</summary>
    public bool AskedAboutStartup { get; set; }
    /// <summary>The reading ids the user has switched off.</summary>
    public List<string> Disabled { get; set; } = new();

    /// <summary>The device token, protected for the current user.</summary>
    [JsonIgnore]
    public string? Token
    {
        get
        {
            // A token protected by another Windows user or on another machine, or a damaged base64
            // string, reads as null, so the device then shows as unlinked.
            if (string.IsNullOrEmpty(ProtectedToken)) return null;
            try
            {
                var clear = ProtectedData.Unprotect(
                    Convert.FromBase64String(ProtectedToken), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(clear);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
        }
        set => ProtectedToken = value is null ? null
            : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Decrypts on every call, so a token that cannot be read counts as not linked.
    /// </summary>
    public bool IsLinked => Token is not null;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();

                // A copy of this app that points at another server must not inherit the
                // real server's token, dashboard or plan.
                var target = TestServer ?? DefaultServer;
                // A server missing from the file counts as empty, which never matches the target,
                // so the link is forgotten.
                var old = (s.Server ?? "").TrimEnd('/');

                // The server's earlier address: adopt it rather than relink.
                if (target == DefaultServer && string.Equals(old, OldServer, StringComparison.OrdinalIgnoreCase))
                {
                    s.Server = DefaultServer;
                    s.Dashboard = null;
                }
                else if (!string.Equals(old, target, StringComparison.OrdinalIgnoreCase))
                {
                    s.Server = target;
                    s.ForgetLink();
                }
                return s;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // A missing, unreadable or malformed file gives fresh defaults instead of failing startup.
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Write then move so a crash mid-write can't leave a half-file behind.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // The move replaces the old file in one step. A failure before it leaves the previous
        // settings untouched.
        File.Move(tmp, FilePath, overwrite: true);
    }

    public void ForgetLink()
    {
        Token = null;
        // Nothing is written here. Call Save to keep the cleared link on disk.
        Account = Plan = DeviceName = Dashboard = null;
        Interval = 0;
    }

    /// <summary>api.example.com &rarr; example.com: drops a leading `api.` from the host.</summary>
    public static string WebsiteFor(string server)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out var u)) return server;
        // For a server at api.example.com on port 8443 this gives example.com with port 8443. A
        // default port is left out (-1), any path is dropped, and TrimEnd removes the slash Uri
        // adds.
        var host = u.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) ? u.Host[4..] : u.Host;
        var b = new UriBuilder(u.Scheme, host, u.IsDefaultPort ? -1 : u.Port);
        return b.Uri.ToString().TrimEnd('/');
    }
}

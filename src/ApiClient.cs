/*
 * Sends every call to the server through SendAsync, which adds the JSON payload and an optional
 * bearer token and turns any response into an ApiResult. Each public method only names an endpoint
 * and its payload. A status that is not a success does not throw. Callers check Ok and read fields
 * through Str, Int and Obj, which return null when the body is not an object or the field is
 * missing or of another kind.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RigCard;

/// <summary>One answer from the server: its status and JSON body. The body is left
/// at its default when the response is empty or not JSON.</summary>
internal sealed record ApiResult(System.Net.HttpStatusCode Status, JsonElement Body)
{
    /// <summary>
    /// The whole 2xx range counts, so a 204 with an empty body is a success whose Body is default.
    /// </summary>
    public bool Ok => (int)Status is >= 200 and < 300;

    public string? Str(string name) => Body.ValueKind == JsonValueKind.Object
        && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public int? Int(string name) => Body.ValueKind == JsonValueKind.Object
        && Body.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : null;

    public JsonElement? Obj(string name) => Body.ValueKind == JsonValueKind.Object
        && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;
}

/// <summary>
/// Talks to the RigCard server. Device linking runs without a token. The device and
/// report calls carry the device's bearer token. Network faults reach the caller as exceptions.
/// </summary>
internal sealed class ApiClient : IDisposable
{
    public static string Version { get; } = typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private readonly HttpClient http;

    public ApiClient(string server)
    {
        // The trailing slash on BaseAddress matters: relative paths such as api/v1/device are then
        // appended to it rather than replacing its last segment.
        http = new HttpClient
        {
            BaseAddress = new Uri(server.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(25),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RigCard/" + Version + " (Windows)");
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    // --- linking: no token ----------------------------------------------------------

    public Task<ApiResult> StartLinkAsync(string suggestedName, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "api/link/start", new { name = suggestedName, app_version = Version }, null, ct);

    public Task<ApiResult> PollLinkAsync(string pollToken, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "api/link/poll", new { poll_token = pollToken }, null, ct);

    // --- token-authenticated API ----------------------------------------------------

    /// <summary>The device's view of itself.</summary>
    public Task<ApiResult> DeviceAsync(string token, CancellationToken ct)
        => SendAsync(HttpMethod.Get, "api/v1/device", null, token, ct);

    /// <summary>Sends the given readings.</summary>
    public Task<ApiResult> ReportAsync(string token, IReadOnlyDictionary<string, object> values, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "api/v1/report", new { app_version = Version, values }, token, ct);

    // --- plumbing -------------------------------------------------------------------

    private async Task<ApiResult> SendAsync(HttpMethod method, string path, object? payload, string? token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (payload is not null) req.Content = JsonContent.Create(payload);
        if (token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // The body is read whatever the status, so error responses keep their JSON for the caller.
        using var res = await http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        JsonElement body;
        // Clone copies the root out of the JsonDocument so the element stays usable after parsing.
        // Empty or whitespace text, or text that is not JSON, leaves Body as default with
        // ValueKind Undefined.
        try { body = string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { body = default; }
        return new ApiResult(res.StatusCode, body);
    }

    public void Dispose() => http.Dispose();
}

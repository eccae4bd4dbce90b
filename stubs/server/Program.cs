/*
 * A stand-in for the RigCard server, so that the app can be tried on one machine: the four API
 * calls that ApiClient makes, the code page that linking opens and the dashboard, all kept in
 * memory and lost when it stops. It is not the real server. Run it on loopback with
 * --urls=http://127.0.0.1:PORT; --interval=N sets the one plan's seconds between reports (60).
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var interval = builder.Configuration.GetValue("interval", 60);
var app = builder.Build();

var gate = new object();
var links = new Dictionary<string, Link>();      // by poll token
var devices = new Dictionary<string, Device>();  // by bearer token
const string Plan = "Standard";

string Site(HttpRequest req) => $"{req.Scheme}://{req.Host}";
string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
object DeviceJson(Device d, HttpRequest req) => new { name = d.Name, account = d.Account, plan = Plan, interval, site = Site(req) + "/app" };
Device? Bearer(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") && devices.TryGetValue(auth[7..], out var d) ? d : null;
}
IResult Page(string title, string body) => Results.Content(
    $"<!doctype html><html><head><meta charset=utf-8><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>",
    "text/html; charset=utf-8");
string H(object? text) => WebUtility.HtmlEncode(text?.ToString() ?? "");

app.MapPost("/api/link/start", async (HttpRequest req) =>
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
    var name = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("name", out var n) ? n.GetString() ?? "PC" : "PC";
    var link = new Link(RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6), Secret(), name, DateTime.UtcNow.AddMinutes(10));
    lock (gate) links[link.PollToken] = link;
    // The code page on the same scheme, host and port that the app called: it opens same-site pages only.
    return Results.Json(new { code = link.Code, poll_token = link.PollToken, verify_url = $"{Site(req)}/link?code={link.Code}", interval = 3, expires_in = 600 });
});

app.MapGet("/link", (string? code) => Page("Link a PC",
    $"<form method=post action=/link><p>Code: <input name=code value=\"{H(code)}\"></p>"
    + "<p>Account name: <input name=account value=\"me@example.com\"></p><button>Confirm</button></form>"));

// What a user does on the site: confirms a code for an account.
app.MapPost("/link", (HttpRequest req) =>
{
    var code = req.Form["code"].ToString().Trim().ToUpperInvariant();
    var account = req.Form["account"].ToString().Trim();
    lock (gate)
    {
        var link = links.Values.FirstOrDefault(l => l.Code == code && l.Expires > DateTime.UtcNow);
        if (link is null || account == "") return Page("Not linked", "<p>That code is unknown or has run out.</p>");
        link.Account = account;
    }
    return Page("Linked", $"<p>The PC is linked to {H(account)}. See it on the <a href=/app>dashboard</a>.</p>");
}).DisableAntiforgery();

app.MapPost("/api/link/poll", async (HttpRequest req) =>
{
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
    var poll = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("poll_token", out var p) ? p.GetString() : null;
    lock (gate)
    {
        if (poll is null || !links.TryGetValue(poll, out var link) || link.Expires <= DateTime.UtcNow)
            return Results.StatusCode(410);
        if (link.Account is null) return Results.StatusCode(202);
        // Answered once: the poll token is spent with it.
        links.Remove(poll);
        var device = new Device(Secret(), link.Name, link.Account);
        devices[device.Token] = device;
        return Results.Json(new { token = device.Token, device = DeviceJson(device, req) });
    }
});

app.MapGet("/api/v1/device", (HttpRequest req) =>
{
    lock (gate) return Bearer(req) is { } d ? Results.Json(DeviceJson(d, req)) : Results.StatusCode(401);
});

app.MapPost("/api/v1/report", async (HttpRequest req) =>
{
    JsonElement body;
    try { body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body); }
    catch (JsonException) { body = default; }
    lock (gate)
    {
        if (Bearer(req) is not { } d) return Results.StatusCode(401);
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("values", out var values) || values.ValueKind != JsonValueKind.Object)
            return Results.StatusCode(422);
        var left = d.LastAt is { } last ? interval - (DateTime.UtcNow - last).TotalSeconds : 0;
        if (left > 0) return Results.Json(new { next_in = (int)Math.Ceiling(left) }, statusCode: 429);
        d.LastAt = DateTime.UtcNow;
        d.Values = values.Clone();
        return Results.Json(new { next_in = interval });
    }
});

app.MapGet("/app", () =>
{
    lock (gate)
    {
        var rows = devices.Values.Select(d =>
            $"<h2>{H(d.Name)}</h2><p>Account: {H(d.Account)} · Plan: {Plan} · Last report: {H(d.LastAt?.ToString("u") ?? "none yet")}</p>"
            + $"<pre>{H(d.Values is { } v ? JsonSerializer.Serialize(v, new JsonSerializerOptions { WriteIndented = true }) : "")}</pre>"
            + $"<form method=post action=/app/unlink><input type=hidden name=id value=\"{d.Id}\"><button>Unlink</button></form>");
        return Page("Dashboard", devices.Count == 0 ? "<p>No linked PCs.</p>" : string.Concat(rows));
    }
});

// Removes the device, so its next report gets 401.
app.MapPost("/app/unlink", (HttpRequest req) =>
{
    lock (gate)
        foreach (var d in devices.Values.Where(d => d.Id == req.Form["id"].ToString()).ToList())
            devices.Remove(d.Token);
    return Results.Redirect("/app");
}).DisableAntiforgery();

app.Run();

sealed class Link(string code, string pollToken, string name, DateTime expires)
{
    public string Code { get; } = code;
    public string PollToken { get; } = pollToken;
    public string Name { get; } = name;
    public DateTime Expires { get; } = expires;
    public string? Account { get; set; }
}

sealed class Device(string token, string name, string account)
{
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];
    public string Token { get; } = token;
    public string Name { get; } = name;
    public string Account { get; } = account;
    public DateTime? LastAt { get; set; }
    public JsonElement? Values { get; set; }
}

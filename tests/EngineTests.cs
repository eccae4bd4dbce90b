/*
 * The link and report jobs through the real Engine, with its own settings, reader and ApiClient,
 * against a loopback HTTP double that each test answers itself.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RigCard;

public sealed class EngineTests : IDisposable
{
    /// <summary>One request as the double saw it.</summary>
    sealed record Call(string Path, string Body, string? Auth);

    readonly HttpListener listener = new();
    readonly string url;
    /// <summary>
    /// Concurrent, because Serve enqueues on a pool thread while the test thread counts and reads.
    /// </summary>
    readonly ConcurrentQueue<Call> calls = new();
    /// <summary>The test's answer to each request: a status and a JSON body (or null).</summary>
    Func<Call, (int Status, object? Body)> answer = _ => (404, null);
    Engine? engine;

    public EngineTests()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        // Binding to port 0 makes the OS pick a free port, which is then handed to HttpListener,
        // since HttpListener needs an explicit port in its prefix.
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(Serve);

        Environment.SetEnvironmentVariable("RIGCARD_NO_BROWSER", "1");
        // Starting from no settings file means each test begins unlinked unless it saves settings
        // itself.
        File.Delete(AppSettings.FilePath);
        // As Main does: the target server is set before the settings are made.
        AppSettings.TestServer = url;
    }

    /// <summary>
    /// Requests are handled one at a time in this single loop, so an answer that sleeps delays
    /// every request behind it.
    /// </summary>
    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // After Dispose closes the listener this call throws, and the loop ends quietly.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            // Authorization is null when the request sends no such header.
            var call = new Call(context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync(), context.Request.Headers["Authorization"]);
            calls.Enqueue(call);
            var (status, body) = answer(call);
            context.Response.StatusCode = status;
            if (body is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            // Closing the response is what sends it; without it the client would wait for its own
            // timeout.
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // The Engine stops before the listener closes, and the static server address is cleared so
        // no later code keeps this port.
        engine?.Dispose();
        listener.Close();
        AppSettings.TestServer = null;
    }

    Engine Start()
    {
        // A plain SynchronizationContext posts to the thread pool, so the Engine's posted work
        // runs without a UI thread.
        engine = new Engine(new SynchronizationContext());
        engine.Start();
        return engine;
    }

    int Count(string path) => calls.Count(c => c.Path == path);

    static async Task Until(Func<bool> done, int seconds = 15)
    {
        // Polls every 50 ms. The TimeoutException also serves as the proof that something never
        // happened, as in the cancel and unlink tests.
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    // Wakes the loop and waits for the next report.
    async Task NextReport(Engine e)
    {
        // Counting before SendNow means only a report sent after the wake-up ends the wait.
        var before = Count("/api/v1/report");
        e.SendNow();
        await Until(() => Count("/api/v1/report") > before);
    }

    /// <summary>A link start answer with no code page.</summary>
    static object Code() => new { code = "ABC123", poll_token = "poll-1", interval = 2 };

    object Device() => new { name = "Rig", account = "me@example.com", plan = "Pro", interval = 120, site = url + "/app" };

    [Fact]
    public async Task Link_saves_the_token_and_device_then_reports_with_the_token()
    {
        var polls = 0;
        // The first poll answers 202 (not yet confirmed) and the second one carries the token, so
        // the Engine must poll at least twice. Other paths, such as the device call, get Device().
        answer = c => c.Path switch
        {
            "/api/link/start" => (200, new { code = "ABC123", poll_token = "poll-1", verify_url = url + "/link?code=ABC123", interval = 2 }),
            "/api/link/poll" => ++polls == 1 ? (202, null) : (200, (object?)new { token = "device-token", device = Device() }),
            "/api/v1/report" => (200, new { next_in = 120 }),
            _ => (200, Device()),
        };
        var e = Start();
        var linked = new TaskCompletionSource<bool>();
        e.Linked += () => linked.TrySetResult(true);
        e.BeginLink();

        await Until(() => e.LinkCode == "ABC123");
        Assert.Equal(url + "/link?code=ABC123", e.LinkUrl);
        // If the 15 second delay finishes first, WhenAny returns it and Assert.Same fails.
        Assert.Same(linked.Task, await Task.WhenAny(linked.Task, Task.Delay(15000)));
        var saved = AppSettings.Load();
        Assert.Equal("device-token", saved.Token);
        // Each value from the poll answer's device object must land in the saved settings.
        Assert.Equal(("Rig", "me@example.com", "Pro", 120, url + "/app"), (saved.DeviceName, saved.Account, saved.Plan, saved.Interval, saved.Dashboard));
        Assert.Null(e.LinkCode);
        Assert.Contains("poll-1", calls.First(c => c.Path == "/api/link/poll").Body);
        await Until(() => Count("/api/v1/report") > 0);
        Assert.Equal("Bearer device-token", calls.First(c => c.Path == "/api/v1/report").Auth);
    }

    [Fact]
    public async Task A_code_page_on_another_host_is_not_kept()
    {
        // The code page is on a host other than the double's, so the Engine keeps the code but
        // drops the address.
        answer = c => c.Path == "/api/link/start"
            ? (200, new { code = "ABC123", poll_token = "poll-1", verify_url = "https://elsewhere.example/link", interval = 2 })
            : (202, null);
        var e = Start();
        e.BeginLink();

        await Until(() => e.LinkCode == "ABC123");
        Assert.Null(e.LinkUrl);
    }

    [Fact]
    public async Task Link_failures_end_in_their_own_status()
    {
        answer = _ => (500, null);
        var e = Start();
        e.BeginLink();
        await Until(() => e.Status.StartsWith("The website could not start linking (error 500)"));

        // Start now succeeds and every poll answers 410, so linking ends with the expired status
        // and clears the code.
        answer = c => c.Path == "/api/link/start" ? (200, Code()) : (410, null);
        e.BeginLink();
        await Until(() => e.Status.StartsWith("The code ran out"));
        Assert.Null(e.LinkCode);
    }

    [Fact]
    public async Task A_poll_that_times_out_is_tried_again()
    {
        // The first poll outlasts the client's 25 second timeout; the next one is confirmed.
        var polls = 0;
        // Slow sleeps 27 s on the serve loop, longer than the 25 s client timeout, and the 45 s
        // wait below leaves room for that plus the next poll.
        answer = c => c.Path switch
        {
            "/api/link/start" => (200, Code()),
            "/api/link/poll" when ++polls == 1 => Slow(),
            "/api/link/poll" => (200, new { token = "device-token" }),
            _ => (404, null),
        };
        var e = Start();
        e.BeginLink();

        await Until(() => AppSettings.Load().IsLinked, 45);
        Assert.Null(e.LinkCode);
        static (int, object?) Slow() { Thread.Sleep(27000); return (202, null); }
    }

    [Fact]
    public async Task CancelLink_stops_the_polling_and_clears_the_code()
    {
        // Polls are answered 202 forever, so only CancelLink can stop them.
        answer = c => c.Path == "/api/link/start" ? (200, Code()) : (202, null);
        var e = Start();
        e.BeginLink();
        await Until(() => Count("/api/link/poll") > 0);

        e.CancelLink();
        Assert.Null(e.LinkCode);
        var polls = Count("/api/link/poll");
        // Code() sets a poll interval of 2 s, so a live poll loop would make at least two more
        // polls within these 5 s.
        await Assert.ThrowsAsync<TimeoutException>(() => Until(() => Count("/api/link/poll") > polls, 5));
    }

    [Fact]
    public async Task Each_report_reply_gives_its_own_status()
    {
        // A saved token makes the Engine start linked and report without any link step.
        new AppSettings { Token = "device-token" }.Save();
        // The answer lambda reads this tuple at request time, so each reassignment below decides
        // the next report's reply.
        var reply = (Status: 200, Body: (object?)new { next_in = 100 });
        answer = c => c.Path == "/api/v1/report" ? reply : (200, Device());
        var notices = new ConcurrentQueue<string>();
        var e = Start();
        e.Notice += notices.Enqueue;

        // NextAt beyond now plus 90 s shows that next_in 100 was applied, not some earlier
        // default.
        await Until(() => e.Status.StartsWith("Sent") && e.NextAt > DateTime.Now.AddSeconds(90));
        using (var sent = JsonDocument.Parse(calls.First(c => c.Path == "/api/v1/report").Body))
            Assert.StartsWith($"Sent {sent.RootElement.GetProperty("values").EnumerateObject().Count()} values at ", e.Status);
        // The name comes from the device call, which Device() answers with "Rig".
        Assert.Equal("Rig", e.Settings.DeviceName);

        reply = (200, new { next_in = 200 });
        await NextReport(e);
        // With next_in 200, NextAt must move past now plus 190 s. The single device call shows it
        // was fetched once, not on every report.
        await Until(() => e.NextAt > DateTime.Now.AddSeconds(190));
        Assert.Equal(1, Count("/api/v1/device"));

        reply = (429, new { next_in = 5 });
        await NextReport(e);
        await Until(() => e.Status == "Your plan's next update slot is not here yet.");

        reply = (422, null);
        await NextReport(e);
        await Until(() => e.Status.StartsWith("The website did not accept the values"));

        reply = (500, null);
        await NextReport(e);
        await Until(() => e.Status.StartsWith("The website answered with error 500"));

        // A 401 reply unlinks the PC: a notice is raised, the status changes and the saved token
        // is gone.
        reply = (401, null);
        await NextReport(e);
        await Until(() => notices.Contains("This PC is no longer linked to your account."));
        Assert.StartsWith("This PC was unlinked on the website", e.Status);
        Assert.False(AppSettings.Load().IsLinked);
    }

    [Fact]
    public async Task Unlink_forgets_the_token_and_stops_reporting()
    {
        new AppSettings { Token = "device-token", Interval = 60 }.Save();
        answer = c => c.Path == "/api/v1/report" ? (200, new { next_in = 60 }) : (200, Device());
        var e = Start();
        await Until(() => e.Status.StartsWith("Sent"));

        e.Unlink();
        Assert.False(AppSettings.Load().IsLinked);
        // The first round may still be running: Unlink's own wake-up then ends the wait after it.
        await Until(() => e.Status == "This PC is not linked to an account yet.");
        var reports = Count("/api/v1/report");
        // SendNow is called on every 50 ms check, yet no report may arrive within 3 s once the PC
        // is unlinked.
        await Assert.ThrowsAsync<TimeoutException>(() => Until(() => { e.SendNow(); return Count("/api/v1/report") > reports; }, 3));
    }
}

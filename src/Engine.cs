/*
 * Runs a background loop that, while a token is saved, reads the sensors, keeps only the allowed
 * values through Pick, posts them with ApiClient and turns the reply into a status text and a
 * delay before the next round. Linking runs as a separate task that gets a code, polls until it is
 * confirmed, stores the token and wakes the loop with SendNow. Both tasks share Settings and save
 * it after each change. They set Status, LastSent, NextAt and the link fields from worker threads,
 * and they reach listeners only by posting to the captured SynchronizationContext.
 */
namespace RigCard;

// The program itself, without the window. Being linked is just a token that is saved, the
// device on the site and who watches it are changed there. The app only reports on a timer.
internal sealed class Engine : IDisposable
{
    readonly System.Threading.SynchronizationContext ui;
    System.Threading.CancellationTokenSource? linkCts;
    readonly System.Threading.CancellationTokenSource stop = new();
    /// <summary>
    /// Completing this ends the loop's current wait early. Continuations run asynchronously, so a
    /// caller of SendNow never runs the next report inline. The loop swaps in a fresh source after
    /// each wait, so a SendNow during a round ends the wait after it.
    /// </summary>
    System.Threading.Tasks.TaskCompletionSource wake = new(
        System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// MinValue makes the first successful report always fetch the device info.
    /// </summary>
    DateTime lastInfoAt = DateTime.MinValue;

    public string Status { get; private set; } = "Starting…";

    public Engine(System.Threading.SynchronizationContext ui)
    {
        this.ui = ui;
        Settings = AppSettings.Load();
        Reader = new SensorReader();
    }

    public AppSettings Settings { get; }
    public SensorReader Reader { get; }
    public DateTime? LastSent { get; private set; }
    public DateTime? NextAt { get; private set; }
    public string? LinkCode { get; private set; }
    public string? LinkUrl { get; private set; }

    // Always raised on the window thread.
    public event Action? Changed;
    // A one-off message for the user, shown when the window is back in front.
    public event Action<string>? Notice;
    public event Action? Linked;

    /// <summary>
    /// Runs on the thread pool until Dispose cancels stop.
    /// </summary>
    public void Start() => Task.Run(() => LoopAsync(stop.Token));

    /// <summary>
    /// TrySetResult makes repeated calls on the same wait harmless.
    /// </summary>
    public void SendNow() => wake.TrySetResult();

    // Only the fields the user has not turned off are sent.
    public IReadOnlyDictionary<string, object> Pick(IReadOnlyDictionary<string, object> all)
    {
        // A field is kept unless its Key is in Disabled, and then all of its Keys are copied, so
        // turning off cpu_cores also drops cpu_threads. Values that belong to no Field, such as
        // drive_c_net, are never sent.
        var picked = new Dictionary<string, object>();
        foreach (var field in Fields.For(all).Where(f => !Settings.Disabled.Contains(f.Key)))
            foreach (var key in field.Keys)
                if (all.TryGetValue(key, out var value)) picked[key] = value;
        return picked;
    }

    async Task LoopAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            int wait;
            // IsLinked is checked every round, so a new link or an unlink takes effect as soon as
            // the wait is woken.
            if (Settings.IsLinked)
            {
                wait = await ReportOnceAsync(ct);
                NextAt = DateTime.Now.AddSeconds(wait);
            }
            else
            {
                // Nothing to do until the user links this PC.
                wait = 3600;   // not linked, so keep checking the settings only
                NextAt = null;
                SetStatus("This PC is not linked to an account yet.");
            }
            Raise();

            // tick holds this round's source, so a SendNow during the wait ends it, while
            // Task.Delay ends it at the timeout. When ct is cancelled the delay ends and the while
            // check stops the loop.
            var tick = wake;
            try { await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(wait), ct), tick.Task); }
            catch (OperationCanceledException) { break; }
            wake = new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    // Sends the values once. Returns the number of seconds to wait before the next send.
    async Task<int> ReportOnceAsync(System.Threading.CancellationToken ct)
    {
        var token = Settings.Token;
        if (token is null) return 60;             // linked, but the token has gone

        try
        {
            var values = Pick(await Reader.ReadAsync(true));
            using var api = new ApiClient(Settings.Server);
            var r = await api.ReportAsync(token, values, ct);

            // Each status range maps to its own delay, so a failing site is retried slower than a
            // busy one.
            switch ((int)r.Status)
            {
                case >= 200 and < 300:
                    LastSent = DateTime.Now;
                    SetStatus($"Sent {values.Count} values at {LastSent:HH:mm}.");
                    // Pick up a new name or plan from the site, but not every minute.
                    if (DateTime.Now - lastInfoAt > TimeSpan.FromHours(1) || Settings.Interval == 0)
                        await RefreshInfoAsync(api, token, ct);
                    // next_in 30 gives 60 because of the floor. No next_in and an Interval of 300
                    // gives 300.
                    return Math.Max(60, r.Int("next_in") ?? Settings.Interval);

                case 429:   // the plan's update slot is not open yet
                    SetStatus("Your plan's next update slot is not here yet.");
                    // next_in 5 gives 10, and no next_in gives 60.
                    return Math.Max(10, r.Int("next_in") ?? 60);

                case (int)System.Net.HttpStatusCode.Unauthorized:      // the device was unlinked on the site
                    // Saving at once means a restart also starts unlinked, and the next round
                    // takes the not linked branch.
                    Settings.ForgetLink();
                    Settings.Save();
                    SetStatus("This PC was unlinked on the website. Link it again to keep your cards up to date.");
                    // Notice goes through Post like Changed, because its listeners belong to the
                    // window.
                    Post(() => Notice?.Invoke("This PC is no longer linked to your account."));
                    return 3600;

                case 422:
                    SetStatus("The website did not accept the values. An app update may be needed.");
                    return 900;

                default:
                    SetStatus($"The website answered with error {(int)r.Status}. Trying again in 5 minutes.");
                    return 300;
            }
        }
        catch (HttpRequestException)
        {
            SetStatus("Could not reach the website. Trying again in 2 minutes.");
            return 120;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            SetStatus("The website took too long to answer. Trying again in 2 minutes.");
            return 120;
        }
    }

    async Task RefreshInfoAsync(ApiClient api, string token, System.Threading.CancellationToken ct)
    {
        // On a failed reply nothing is saved and lastInfoAt stays old, so the next success tries
        // again.
        var r = await api.DeviceAsync(token, ct);
        if (!r.Ok) return;
        Apply(r);
        Settings.Save();
        lastInfoAt = DateTime.Now;
    }

    // What the device says about itself wins over what was saved when it was linked.
    void Apply(ApiResult device)
    {
        // Each value is replaced only when the reply contains it. The site address is kept only if
        // SameSite accepts it, because OpenDashboard opens it later.
        Settings.DeviceName = device.Str("name") ?? Settings.DeviceName;
        Settings.Account = device.Str("account") ?? Settings.Account;
        Settings.Plan = device.Str("plan") ?? Settings.Plan;
        Settings.Interval = device.Int("interval") ?? Settings.Interval;
        var site = device.Str("site");
        Settings.Dashboard = site is not null && SameSite(site) ? site : Settings.Dashboard;
    }

    // Asks the site for a code, waits for it to be confirmed and then saves the token.
    public void BeginLink()
    {
        // Cancelling first keeps one link attempt running at a time. The local cts goes to the
        // task, so a later BeginLink that replaces linkCts cannot change this task's token.
        CancelLink();
        var cts = linkCts = new System.Threading.CancellationTokenSource();
        Task.Run(() => LinkAsync(cts.Token));
    }

    public void CancelLink()
    {
        linkCts?.Cancel();
        linkCts = null;
        // Clearing the code and address lets the window stop showing a code that is no longer
        // being polled.
        LinkCode = LinkUrl = null;
        Raise();
    }

    async Task LinkAsync(System.Threading.CancellationToken ct)
    {
        using var api = new ApiClient(Settings.Server);
        try
        {
            SetStatus("Asking the website for a code…");
            Raise();

            var start = await api.StartLinkAsync(Environment.MachineName, ct);
            var poll = start.Str("poll_token");
            if (!start.Ok || poll is null)
            {
                SetStatus($"The website could not start linking (error {(int)start.Status}). Try again in a minute.");
                Raise();
                return;
            }
            LinkCode = start.Str("code");
            var url = start.Str("verify_url");
            // An address on another site becomes null, so neither the window nor OpenBrowser uses
            // it.
            LinkUrl = url is not null && SameSite(url) ? url : null;
            SetStatus("Confirm the code on the website.");
            Raise();
            OpenBrowser(LinkUrl);

            // Keep checking until the site says yes or the code runs out.
            var every = TimeSpan.FromSeconds(Math.Clamp(start.Int("interval") ?? 5, 2, 30));
            // With no expires_in, polling stops after 900 seconds.
            var until = DateTime.Now.AddSeconds(start.Int("expires_in") ?? 900);
            while (DateTime.Now < until)
            {
                await Task.Delay(every, ct);
                ApiResult r;
                try { r = await api.PollLinkAsync(poll, ct); }
                catch (HttpRequestException) { continue; }   // a blip, try again next round
                catch (TaskCanceledException) when (!ct.IsCancellationRequested) { continue; }   // a timeout, too

                // Accepted means the code is not confirmed yet.
                if (r.Status == System.Net.HttpStatusCode.Accepted) continue;
                if (r.Ok && r.Str("token") is { } token)
                {
                    Settings.Token = token;
                    // The embedded device object is wrapped so Apply reads it the same way as a
                    // DeviceAsync reply.
                    if (r.Obj("device") is { } device) Apply(new ApiResult(r.Status, device));
                    Settings.Save();
                    // Counts as a fresh info read, so the hourly refresh is measured from the
                    // link.
                    lastInfoAt = DateTime.Now;
                    LinkUrl = LinkCode = null;
                    SetStatus("Linked. Sending the first values…");
                    Raise();
                    Post(() => Linked?.Invoke());
                    // Ends the loop's hour-long unlinked wait, so the first report goes out right
                    // away.
                    SendNow();
                    return;
                }
                if (r.Status == System.Net.HttpStatusCode.Gone) break;   // expired or cancelled
            }

            // Reached when the code expires or the site answers Gone.
            LinkUrl = LinkCode = null;
            SetStatus("The code ran out before it was confirmed. Click \"Link to my account\" to get a new one.");
            Raise();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        // A timeout that nobody asked for ends linking like a network fault.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LinkUrl = LinkCode = null;
            SetStatus("Could not reach the website. Check your connection and try again.");
            Raise();
        }
    }

    // Forget the token here.
    public void Unlink()
    {
        // Only the saved token is removed here, and the site is not told.
        Settings.ForgetLink();
        Settings.Save();
        LastSent = null;
        SetStatus("This PC is not linked to an account any more.");
        // Wakes the loop so it switches to the unlinked state and stops reporting now.
        SendNow();
        Raise();
    }

    public void OpenDashboard()
    {
        // With no saved dashboard, the website's /app page is used.
        OpenBrowser(Settings.Dashboard ?? AppSettings.WebsiteFor(Settings.Server) + "/app");
    }

    // Only pages on the site this program was told to talk to. The site can give this
    // program a page to open, so this check is what stops it opening anything else.
    public void OpenBrowser(string? url)
    {
        // Setting RIGCARD_NO_BROWSER to 1 turns off every browser launch.
        if (url is null || !SameSite(url) || Environment.GetEnvironmentVariable("RIGCARD_NO_BROWSER") == "1")
            return;
        try
        {
            // UseShellExecute hands the address to the default browser. A failed launch is
            // ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
        catch (InvalidOperationException) { }
    }

    bool SameSite(string url)
    {
        // Requires the scheme and port of Server. Uri.Port fills in the scheme's default, so an
        // explicit :443 on https still matches. The host must equal the Server host, the website
        // host or www plus the website host.
        return Uri.TryCreate(url, UriKind.Absolute, out var u)
            && Uri.TryCreate(Settings.Server, UriKind.Absolute, out var api)
            && Uri.TryCreate(AppSettings.WebsiteFor(Settings.Server), UriKind.Absolute, out var site)
            && u.Scheme == api.Scheme && u.Port == api.Port
            && (string.Equals(u.Host, api.Host, StringComparison.OrdinalIgnoreCase)
             || string.Equals(u.Host, site.Host, StringComparison.OrdinalIgnoreCase)
             || string.Equals(u.Host, "www." + site.Host, StringComparison.OrdinalIgnoreCase));
    }

    void SetStatus(string text) => Status = text;
    void Raise() => Post(() => Changed?.Invoke());
    /// <summary>
    /// ui.Post queues the action without waiting, so worker threads never block on the window.
    /// </summary>
    void Post(Action action) => ui.Post(_ => action(), null);

    public void Dispose()
    {
        // Stops the report loop and any link attempt before the sensor reader is released.
        stop.Cancel();
        linkCts?.Cancel();
        Reader.Dispose();
    }
}

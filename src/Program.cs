/*
 * Keeps one running copy through a named mutex, can point that copy at a test server, then runs
 * the tray context until it exits.
 */
namespace RigCard;

internal static class Program
{
    public const string ShowEventName = "Local\\RigCard.Show";

    [STAThread]
    static void Main(string[] args)
    {
        // One copy at a time. A second launch reopens the first's window and quits.
        using var mutex = new Mutex(false, @"Local\RigCard.App");
        bool owned;
        // WaitOne(0) checks ownership without blocking. An abandoned mutex means the previous
        // owner ended without releasing it, so this copy takes over.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }

        if (!owned)
        {
            if (EventWaitHandle.TryOpenExisting(ShowEventName, out var show))
            {
                show.Set();
                show.Dispose();
            }
            return;
        }

        // `--server=<url>` points this copy at another server, for testing.
        var server = args.FirstOrDefault(a => a.StartsWith("--server=", StringComparison.Ordinal))?.Substring(9).TrimEnd('/');
        if (server is not null && AppSettings.IsAllowedServer(server)) AppSettings.TestServer = server;

        ApplicationConfiguration.Initialize();
        // Runs at sign-in passes `--tray`, so the window stays put until the user asks.
        Application.Run(new TrayContext(wantOpen: !args.Contains("--tray") && !Packaged.StartedAtSignIn()));
        mutex.ReleaseMutex();
    }
}

/*
 * Turns start-with-Windows on and off for the current user by one of two routes: a packaged
 * install goes through its startup task, any other install through a value under the per-user Run
 * key. Enable and Disable return null on success or a message for the user. IsEnabled reads
 * whichever route applies.
 */
using Microsoft.Win32;

namespace RigCard;

/// <summary>Start with Windows, per user. Passes `--tray` so it stays out of the way.</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "RigCard";

    // `--tray`: launched by the Run key at sign-in, stay out of the way.
    private static string Command => $"\"{Environment.ProcessPath}\" --tray";

    public static bool IsEnabled()
    {
        // A packaged install is answered by its startup task. No Run key is written,
        // so this must never read one.
        if (Packaged.IsPackaged)
        {
            var state = Packaged.StartupTask()?.State;
            return state is Windows.ApplicationModel.StartupTaskState.Enabled
                or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
        }
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only the value's presence counts. Its command is not compared with the current
        // executable path.
        return run?.GetValue(Name) is not null;
    }

    /// <summary>Null when it worked, a reason to show the user when it did not.</summary>
    public static string? Enable()
    {
        if (Packaged.IsPackaged) return EnablePackaged();
        // CreateSubKey opens the key or creates it, and SetValue overwrites any earlier command,
        // so repeated calls leave a single entry.
        using var run = Registry.CurrentUser.CreateSubKey(RunKey)!;
        run.SetValue(Name, Command);
        return null;
    }

    public static string? Disable()
    {
        if (Packaged.IsPackaged)
        {
            var task = Packaged.StartupTask();
            // A policy-owned switch cannot be switched off from here. Say so rather than
            // appearing to do nothing.
            if (task is not null && task.State == Windows.ApplicationModel.StartupTaskState.EnabledByPolicy)
                return "Your organisation starts RigCard with Windows, so it cannot be turned off here.";
            // With no task there is nothing to switch off, and null is still returned.
            task?.Disable();
            return null;
        }
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or value is not an error, so disabling twice does the same as once.
        run?.DeleteValue(Name, throwOnMissingValue: false);
        return null;
    }

    /// <summary>
    /// Uses the package's startup task. Only a task that is plainly disabled is asked to
    /// enable; one switched off by the user or by policy is reported instead.
    /// </summary>
    private static string? EnablePackaged()
    {
        var task = Packaged.StartupTask();
        if (task is null) return "Windows did not allow RigCard to start with it.";

        var state = task.State;
        if (state == Windows.ApplicationModel.StartupTaskState.Disabled)
            state = Task.Run(async () => await task.RequestEnableAsync()).GetAwaiter().GetResult();

        return state switch
        {
            Windows.ApplicationModel.StartupTaskState.Enabled => null,
            Windows.ApplicationModel.StartupTaskState.EnabledByPolicy => null,
            Windows.ApplicationModel.StartupTaskState.DisabledByUser =>
                "Starting with Windows is turned off for RigCard in Windows settings. Turn it on in Settings > Apps > Startup.",
            Windows.ApplicationModel.StartupTaskState.DisabledByPolicy =>
                "Your organisation does not allow RigCard to start with Windows.",
            _ => "Windows did not allow RigCard to start with it.",
        };
    }
}

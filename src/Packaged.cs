/*
 * Tells whether this process runs with package identity (an MSIX install) and reaches the
 * package's startup task. Without identity every answer is "not packaged", and Autostart and
 * Program take their plain routes.
 */
using System.Runtime.InteropServices;
using System.Text;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;

namespace RigCard;

internal static class Packaged
{
    // The startup task's id in the package manifest.
    private const string StartupTaskId = "RigCardStartup";
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    /// <summary>Asked once: identity does not change while the process runs.</summary>
    public static bool IsPackaged { get; } = HasIdentity();

    private static bool HasIdentity()
    {
        try
        {
            // With a zero length the call only reports whether there is a package name to give.
            var length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        // No such call before Windows 8, and no kernel32 under Mono on Linux.
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { return false; }
    }

    public static StartupTask? StartupTask()
        => IsPackaged ? Task.Run(async () => await Windows.ApplicationModel.StartupTask.GetAsync(StartupTaskId)).GetAwaiter().GetResult() : null;

    public static bool StartedAtSignIn()
        => IsPackaged && AppInstance.GetActivatedEventArgs()?.Kind == ActivationKind.StartupTask;
}

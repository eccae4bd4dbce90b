/*
 * A plain stand-in for the few Windows Runtime types that Packaged and Autostart use, so that a
 * net48 build compiles and runs under Mono, which cannot load the Windows Runtime. It is not the
 * Windows Runtime: a process here never has package identity, so nothing reaches these types at
 * run time. The startup task only keeps its state in memory.
 */
namespace Windows.ApplicationModel
{
    using Windows.ApplicationModel.Activation;

    internal enum StartupTaskState { Disabled, DisabledByUser, Enabled, DisabledByPolicy, EnabledByPolicy }

    internal sealed class StartupTask
    {
        static readonly StartupTask Only = new();

        public StartupTaskState State { get; private set; }

        // The manifest here has one startup task, whatever the id.
        public static Task<StartupTask> GetAsync(string taskId) => Task.FromResult(Only);

        public Task<StartupTaskState> RequestEnableAsync()
        {
            if (State == StartupTaskState.Disabled) State = StartupTaskState.Enabled;
            return Task.FromResult(State);
        }

        public void Disable() => State = StartupTaskState.Disabled;
    }

    internal static class AppInstance
    {
        // Only a packaged app is activated with arguments; this process never is.
        public static IActivatedEventArgs? GetActivatedEventArgs() => null;
    }
}

namespace Windows.ApplicationModel.Activation
{
    internal enum ActivationKind { Launch = 0, StartupTask = 1020 }

    internal interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
    }
}

/*
 * The app's life in the tray: starts the Engine with the window thread's synchronization context,
 * shows a tray icon with its menu, opens the window on request or when a second launch signals the
 * show event, passes the Engine's notices and its first link on to the user, and ends everything
 * on Quit.
 */
using System.Drawing;

namespace RigCard;

internal sealed class TrayContext : ApplicationContext
{
    readonly SynchronizationContext ui;
    readonly Engine engine;
    readonly NotifyIcon icon;
    readonly EventWaitHandle showEvent;
    readonly RegisteredWaitHandle showWait;
    MainForm? window;
    // A notice waits here until the window is in front.
    string? notice;

    public TrayContext(bool wantOpen)
    {
        // Made on the UI thread, so the Engine's posts run here; awaits in the window return here too.
        ui = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        engine = new Engine(ui);
        engine.Notice += OnNotice;
        engine.Linked += OnLinked;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add("Send now", null, (_, _) => engine.SendNow());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "RigCard", ContextMenuStrip = menu, Visible = true };
        icon.DoubleClick += (_, _) => ShowWindow();

        // A second launch sets this event and quits; the wait runs on the thread pool, the window on the UI thread.
        showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
        showWait = ThreadPool.RegisterWaitForSingleObject(showEvent,
            (_, _) => ui.Post(_ => ShowWindow(), null), null, Timeout.Infinite, executeOnlyOnce: false);

        engine.Start();
        if (wantOpen) ShowWindow();
    }

    void ShowWindow()
    {
        if (window is null || window.IsDisposed)
        {
            window = new MainForm(engine);
            window.Activated += (_, _) => ShowNotice();
        }
        window.Show();
        if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
        window.Activate();
    }

    void OnNotice(string message)
    {
        notice = message;
        if (window is { Visible: true } && Form.ActiveForm == window) ShowNotice();
    }

    void ShowNotice()
    {
        if (notice is null) return;
        var text = notice;
        notice = null;
        MessageBox.Show(window, text, "RigCard");
    }

    // Asked once, after the first link: the answer is remembered even when it is No.
    void OnLinked()
    {
        if (engine.Settings.AskedAboutStartup) return;
        engine.Settings.AskedAboutStartup = true;
        engine.Settings.Save();
        var answer = MessageBox.Show("This PC is linked. Start RigCard with Windows, so that your cards stay up to date?",
            "RigCard", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer == DialogResult.Yes && Autostart.Enable() is { } message) MessageBox.Show(message, "RigCard");
    }

    void Quit()
    {
        showWait.Unregister(null);
        showEvent.Dispose();
        engine.Dispose();
        icon.Visible = false;
        icon.Dispose();
        ExitThread();
    }
}

/*
 * The window, built in code: the Engine's status and the link controls that fit it, the device
 * and its report times once linked, the start-with-Windows switch, and this PC's readings grouped
 * as in Fields, each with a check box that turns the field off for the next reports. Closing only
 * hides it; the app goes on in the tray.
 */
using System.Drawing;

namespace RigCard;

/// <summary>
/// The form is created once and reused across hides, so its Engine subscription and controls stay
/// in place; the Engine's Changed event drives every update of the top part, while the readings
/// list is rebuilt only when the window becomes visible.
/// </summary>
internal sealed class MainForm : Form
{
    readonly Engine engine;
    /// <summary>
    /// Height 0 in MaximumSize means no height limit, so a long status wraps at 440 pixels and the
    /// label grows downwards instead of widening the window.
    /// </summary>
    readonly Label status = new() { AutoSize = true, MaximumSize = new Size(440, 0) };
    readonly Button linkButton = new() { Text = "Link to my account", AutoSize = true };
    readonly Label code = new() { AutoSize = true };
    readonly LinkLabel url = new() { AutoSize = true };
    readonly Button cancelButton = new() { Text = "Cancel", AutoSize = true };
    readonly Label device = new() { AutoSize = true };
    readonly FlowLayoutPanel linkedButtons = new() { AutoSize = true };
    readonly CheckBox autostart = new() { Text = "Start with Windows", AutoSize = true };
    readonly FlowLayoutPanel readings = new()
    {
        Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
    };

    public MainForm(Engine engine)
    {
        this.engine = engine;
        Text = "RigCard";
        Icon = SystemIcons.Application;
        ClientSize = new Size(480, 600);
        code.Font = new Font(Font.FontFamily, 20, FontStyle.Bold);

        linkButton.Click += (_, _) => engine.BeginLink();
        // The lambda reads LinkUrl at click time, so the link always opens the address currently
        // shown, not the one present when the form was built.
        url.LinkClicked += (_, _) => engine.OpenBrowser(engine.LinkUrl);
        cancelButton.Click += (_, _) => engine.CancelLink();
        linkedButtons.Controls.Add(Button("Send now", engine.SendNow));
        linkedButtons.Controls.Add(Button("Open my dashboard", engine.OpenDashboard));
        linkedButtons.Controls.Add(Button("Unlink this PC", AskUnlink));
        // Click, not CheckedChanged: only the user's own click switches autostart, never a refresh.
        autostart.Click += (_, _) =>
        {
            // With the default AutoCheck, Checked has already flipped when Click fires, so it
            // holds the state the user asked for.
            var message = autostart.Checked ? Autostart.Enable() : Autostart.Disable();
            if (message is not null) MessageBox.Show(this, message, "RigCard");
            // Re-reading the real state puts the box back when enabling or disabling failed or was
            // refused, whatever message was shown.
            autostart.Checked = Autostart.IsEnabled();
        };

        // Two rows: the upper panel sizes to its contents, and the readings panel takes all
        // remaining height and scrolls on its own.
        var top = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        top.Controls.AddRange([status, linkButton, code, url, cancelButton, device, linkedButtons, autostart]);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(readings, 0, 1);
        Controls.Add(layout);

        engine.Changed += ShowState;
        // The Engine can outlive this form, so the handler is removed on disposal to keep the
        // Engine from calling into a disposed window.
        Disposed += (_, _) => engine.Changed -= ShowState;
        // Fills the controls once, since Changed may not fire until the Engine's state next moves.
        ShowState();
    }

    static Button Button(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Visibility follows three separate facts. For example, while waiting for a link with no
    /// usable code page, LinkUrl is null, so the code and Cancel show but the link label stays
    /// hidden.
    /// </summary>
    void ShowState()
    {
        var s = engine.Settings;
        var linked = s.IsLinked;
        var waiting = engine.LinkCode is not null;
        status.Text = engine.Status;
        linkButton.Visible = !linked && !waiting;
        code.Visible = cancelButton.Visible = waiting;
        code.Text = engine.LinkCode ?? "";
        url.Visible = engine.LinkUrl is not null;
        url.Text = engine.LinkUrl ?? "";
        device.Visible = linkedButtons.Visible = linked;
        device.Text = $"This PC: {s.DeviceName}\nAccount: {s.Account}\nPlan: {s.Plan}\n"
            + $"Last sent: {engine.LastSent?.ToString("HH:mm") ?? "not yet"}\nNext send: {engine.NextAt?.ToString("HH:mm") ?? "-"}";
        // A refresh may set Checked freely, because only Click, not CheckedChanged, switches
        // autostart.
        autostart.Checked = Autostart.IsEnabled();
    }

    void AskUnlink()
    {
        // Only Yes unlinks; No or closing the box leaves everything as it was.
        if (MessageBox.Show(this, "Unlink this PC from your account? It stops sending its values.", "RigCard",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            engine.Unlink();
    }

    // A fresh reading each time the window opens; the await keeps the window responsive meanwhile.
    async void LoadReadings()
    {
        readings.Controls.Clear();
        readings.Controls.Add(new Label { Text = "Reading this PC…", AutoSize = true });
        // True asks for sampled rates, so this await lasts at least the one-second measuring
        // window.
        var reading = await engine.Reader.ReadAsync(true);
        readings.Controls.Clear();
        // GroupBy keeps groups in the order their first field appears in Fields.For.
        foreach (var group in Fields.For(reading).GroupBy(f => f.Group))
        {
            readings.Controls.Add(new Label { Text = group.Key, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 10, 3, 3) });
            foreach (var field in group)
            {
                var text = Fields.Format(field, reading);
                var box = new CheckBox
                {
                    Text = $"{field.Label}: {(text == "" ? "not available" : text)}",
                    AutoSize = true,
                    Checked = !engine.Settings.Disabled.Contains(field.Key),
                };
                // Each iteration captures its own field and box, so every check box updates its
                // own key.
                box.CheckedChanged += (_, _) => Choose(field.Key, box.Checked);
                readings.Controls.Add(box);
            }
        }
    }

    // An unchecked field's Key sits in Disabled, so the next report leaves it out.
    void Choose(string key, bool send)
    {
        // Removing first and adding back only when unchecked gives the same result whether or not
        // the key was listed before.
        engine.Settings.Disabled.Remove(key);
        if (!send) engine.Settings.Disabled.Add(key);
        engine.Settings.Save();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Hiding raises this event too; only showing reloads.
        if (Visible) LoadReadings();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Only a close by the user becomes a hide; other reasons, such as Windows shutting down,
        // let the form really close.
        if (e.CloseReason != CloseReason.UserClosing) return;
        e.Cancel = true;
        Hide();
    }
}

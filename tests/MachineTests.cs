/*
 * What reads or writes this machine: the sensor reader and start-with-Windows on the Run key route.
 */
using Microsoft.Win32;

namespace RigCard;

public sealed class MachineTests
{
    [Fact]
    public async Task The_reader_gives_this_machines_values_and_each_is_sent()
    {
        // This reads the real sensors of the machine running the test, so the checks below use
        // ranges and relations, not fixed values.
        using var reader = new SensorReader();
        var sampled = await reader.ReadAsync(true);

        Assert.Equal(Environment.ProcessorCount, Convert.ToInt32(sampled["cpu_threads"]));
        Assert.InRange(Convert.ToDouble(sampled["cpu_load"]), 0, 100);
        Assert.True(Convert.ToDouble(sampled["ram_used"]) <= Convert.ToDouble(sampled["ram_total"]));
        using var engine = new Engine(new SynchronizationContext());
        // Pick keeping every sampled key shows that each key the reader emits belongs to some
        // field.
        Assert.Equal(sampled.Keys.OrderBy(k => k), engine.Pick(sampled).Keys.OrderBy(k => k));

        // Passing false leaves out the CPU load and the network rates.
        var quick = await reader.ReadAsync(false);
        Assert.DoesNotContain("cpu_load", quick.Keys);
        Assert.DoesNotContain("net_down", quick.Keys);
        Assert.DoesNotContain("net_up", quick.Keys);
    }

    [Fact]
    public void Autostart_writes_the_run_value_with_tray_and_removes_it()
    {
        // Enable and Disable return null on success; this writes the current user's real Run key.
        Assert.Null(Autostart.Enable());
        Assert.True(Autostart.IsEnabled());
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("\" --tray", (string)run!.GetValue("RigCard")!);

        Assert.Null(Autostart.Disable());
        // A second Disable also returns null, so removing a value that is already gone is not an
        // error.
        Assert.Null(Autostart.Disable());
        Assert.False(Autostart.IsEnabled());
    }
}

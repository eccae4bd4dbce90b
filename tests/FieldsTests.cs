/*
 * Fields: how readings turn into text, which fields the drives add, and what Engine.Pick sends.
 */
using System.Globalization;
using System.IO;

namespace RigCard;

public sealed class FieldsTests
{
    /// <summary>
    /// Setting the invariant culture makes the expected texts such as "3.60 GHz" use a dot as the
    /// decimal separator whatever the machine's culture; xUnit builds a new instance for each test,
    /// so this runs before every test.
    /// </summary>
    public FieldsTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds one reading from the pairs and formats the first field that Fields.For yields for the
    /// key against that same reading, so companion values such as cpu_threads reach the formatter;
    /// First throws if no field has the key.
    /// </summary>
    static string Show(string key, params (string Key, object Value)[] values)
    {
        var reading = values.ToDictionary(v => v.Key, v => v.Value);
        return Fields.Format(Fields.For(reading).First(f => f.Key == key), reading);
    }

    [Fact]
    public void Combined_fields_read_their_companion_values()
    {
        Assert.Equal("8 cores / 16 threads", Show("cpu_cores", ("cpu_cores", 8), ("cpu_threads", 16)));
        Assert.Equal("8 cores", Show("cpu_cores", ("cpu_cores", 8)));
        // 8192 and 16384 are read as MB and shown as 8 GB and 16 GB, while the percentage comes
        // from ram_load and is not computed.
        Assert.Equal("8 GB of 16 GB (50%)", Show("ram_used", ("ram_used", 8192), ("ram_total", 16384), ("ram_load", 50.0)));
        // The used amount is size minus free, 500 − 200 = 300, and the drive's own value of 60
        // does not appear in the text.
        Assert.Equal("300 GB used, 200 GB free of 500 GB", Show("drive_d", ("drive_d", 60), ("drive_d_size", 500), ("drive_d_free", 200)));
        // Without drive_d_free the text is empty, even though the size is known.
        Assert.Equal("", Show("drive_d", ("drive_d", 60), ("drive_d_size", 500)));
        // 125 free of 500 gives 375 used, which is 75%.
        Assert.Equal("75% used of 500 GB", Show("storage_total", ("storage_total", 500.0), ("storage_free", 125.0)));
        // With a zero total, the text shows just the size and no percentage.
        Assert.Equal("0 GB", Show("storage_total", ("storage_total", 0), ("storage_free", 0)));
        Assert.Equal("40% used of 250 GB", Show("storage_used", ("storage_used", 40), ("storage_system_size", 250)));
        // A gpu_temp field exists even for an empty reading, since First would throw otherwise;
        // its text is empty.
        Assert.Equal("", Show("gpu_temp"));
    }

    [Fact]
    public void Units_follow_the_key_and_the_size()
    {
        // 3600 MHz is shown as GHz with two decimals, but 800 stays in MHz.
        Assert.Equal("3.60 GHz", Show("cpu_clock", ("cpu_clock", 3600)));
        Assert.Equal("800 MHz", Show("gpu_clock", ("gpu_clock", 800)));
        // 1536 / 1024 = 1.5, so memory sizes step up by 1024.
        Assert.Equal("1.5 GB", Show("gpu_vram", ("gpu_vram", 1536)));
        Assert.Equal("512 MB", Show("gpu_mem_used", ("gpu_mem_used", 512)));
        // Storage values are in GB; 9.46 rounds to one decimal, and 2048 / 1024 gives 2 TB.
        Assert.Equal("9.5 GB", Show("storage_total", ("storage_total", 9.46)));
        Assert.Equal("2 TB", Show("storage_total", ("storage_total", 2048)));
        // Network rates step up by 1000, not 1024: 1500 kbit/s becomes 1.5 Mbit/s.
        Assert.Equal("1.5 Mbit/s", Show("net_down", ("net_down", 1500)));
        Assert.Equal("640 kbit/s", Show("net_up", ("net_up", 640)));
        // 93784 s is 1 day (86400) plus 7384 s, that is 2 h 3 m 4 s, and only the two largest
        // units are kept; 3900 s is 1 h 5 m.
        Assert.Equal("1d 2h", Show("uptime", ("uptime", 93784L)));
        Assert.Equal("1h 5m", Show("uptime", ("uptime", 3900L)));
        Assert.Equal("71 °C", Show("gpu_temp", ("gpu_temp", 71)));
        Assert.Equal("Windows 11 Pro", Show("os", ("os", "Windows 11 Pro")));
    }

    [Fact]
    public void Each_drive_adds_one_field_in_letter_order()
    {
        var values = new Dictionary<string, object>
        {
            ["drive_e"] = 10, ["drive_e_size"] = 100, ["drive_e_net"] = true, ["drive_d"] = 20, ["drive_d_size"] = 50,
        };
        // The drive fields are expected after the fixed list in Fields.All, so skipping that many
        // leaves only them.
        var drives = Fields.For(values).Skip(Fields.All.Length).ToList();

        // drive_e is added before drive_d, yet the fields come out in letter order.
        Assert.Equal(["drive_d", "drive_e"], drives.Select(f => f.Key));
        // drive_e_net set to true adds the network suffix to the label.
        Assert.Equal(["Drive D:", "Drive E: (network)"], drives.Select(f => f.Label));
        // The field's keys name its free companion even though the reading lacks it, and they do
        // not include drive_e_net.
        Assert.Equal(["drive_e", "drive_e_size", "drive_e_free"], drives[1].Keys);
    }

    [Fact]
    public void Pick_drops_a_disabled_field_with_its_companions_and_values_of_no_field()
    {
        // Removing the saved settings lets the engine start from defaults rather than from what an
        // earlier test saved.
        File.Delete(AppSettings.FilePath);
        using var engine = new Engine(new SynchronizationContext());
        engine.Settings.Disabled.Add("cpu_cores");
        var all = new Dictionary<string, object>
        {
            ["cpu_cores"] = 8, ["cpu_threads"] = 16, ["cpu_load"] = 12.5,
            ["drive_c"] = 40, ["drive_c_size"] = 500, ["drive_c_net"] = true, ["made_up"] = 1,
        };

        // cpu_threads goes with the disabled cpu_cores as its companion, drive_c_net is not among
        // the drive field's keys, and made_up has no field, so only these three keys survive.
        Assert.Equal(["cpu_load", "drive_c", "drive_c_size"], engine.Pick(all).Keys.OrderBy(k => k));
    }
}

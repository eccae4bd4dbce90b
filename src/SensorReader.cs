/*
 * Reads this PC's values under the keys and in the units that Fields.Format reads: a string for a
 * name, a number otherwise. Each source is read on its own, so one that fails or is missing leaves
 * out only its own keys, and a read never throws. With sample set, the rates (CPU load and the two
 * network speeds) are measured over one second.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic.Devices;

namespace RigCard;

internal sealed class SensorReader : IDisposable
{
    const double Mb = 1024 * 1024, Gb = 1024 * 1024 * 1024;

    // Created once: a processor counter gives its rate between two reads of the same instance.
    readonly PerformanceCounter? cpu;

    public SensorReader()
    {
        try { cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"); }
        catch (Exception) { cpu = null; }
    }

    public async Task<IReadOnlyDictionary<string, object>> ReadAsync(bool sample)
    {
        var v = new Dictionary<string, object>();
        if (sample)
        {
            // Two readings of the counters one second apart give the rates.
            Try(() => cpu?.NextValue());
            var before = NetBytes();
            var clock = Stopwatch.StartNew();
            await Task.Delay(1000);
            var seconds = clock.Elapsed.TotalSeconds;
            Try(() => { if (cpu is not null) v["cpu_load"] = Math.Round(cpu.NextValue(), 1); });
            var after = NetBytes();
            if (before is not null && after is not null)
            {
                // Bytes to kbit/s.
                v["net_down"] = Math.Round((after.Value.Down - before.Value.Down) * 8 / 1000.0 / seconds, 1);
                v["net_up"] = Math.Round((after.Value.Up - before.Value.Up) * 8 / 1000.0 / seconds, 1);
            }
        }
        // WMI can take a moment, so the rest is read off the caller's thread.
        await Task.Run(() => ReadAll(v));
        return v;
    }

    static void ReadAll(Dictionary<string, object> v)
    {
        Wmi("Win32_Processor", o =>
        {
            v["cpu_name"] = o["Name"]?.ToString()?.Trim() ?? "";
            v["cpu_cores"] = Convert.ToInt64(o["NumberOfCores"]);
            v["cpu_clock"] = Convert.ToInt64(o["CurrentClockSpeed"]);
        });
        Wmi("Win32_VideoController", o =>
        {
            v["gpu_name"] = o["Name"]?.ToString()?.Trim() ?? "";
            v["gpu_vram"] = Math.Round(Convert.ToDouble(o["AdapterRAM"]) / Mb);
        });
        Wmi("Win32_BaseBoard", o => v["board_name"] = $"{o["Manufacturer"]} {o["Product"]}".Trim());
        v["cpu_threads"] = Environment.ProcessorCount;

        var info = new ComputerInfo();
        Try(() =>
        {
            double total = info.TotalPhysicalMemory, free = info.AvailablePhysicalMemory;
            v["ram_total"] = Math.Round(total / Mb);
            v["ram_used"] = Math.Round((total - free) / Mb);
            v["ram_load"] = Math.Round((total - free) / total * 100, 1);
        });
        Try(() => v["os"] = info.OSFullName);

        Try(() => ReadDrives(v));

        Try(() =>
        {
            var screen = Screen.PrimaryScreen!.Bounds;
            v["resolution"] = $"{screen.Width} × {screen.Height}";
        });
        // TickCount wraps to negative after 24.8 days; as unsigned it lasts 49.7.
        v["uptime"] = (long)(uint)Environment.TickCount / 1000;

        Try(() =>
        {
            var power = SystemInformation.PowerStatus;
            if (!power.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery))
                v["battery"] = Math.Round(power.BatteryLifePercent * 100);
        });

        Try(() => ReadNvidia(v));
    }

    static void ReadDrives(Dictionary<string, object> v)
    {
        // Mono gives no system directory, and GetPathRoot refuses an empty path.
        var systemRoot = Environment.SystemDirectory is { Length: > 0 } system ? Path.GetPathRoot(system) : null;
        double total = 0, free = 0;
        foreach (var d in DriveInfo.GetDrives())
        {
            Try(() =>
            {
                if (d.DriveType is not (DriveType.Fixed or DriveType.Network) || !d.IsReady) return;
                double size = d.TotalSize / Gb, left = d.TotalFreeSpace / Gb;
                var used = size > 0 ? Math.Round((size - left) / size * 100, 1) : 0;
                if (d.DriveType == DriveType.Fixed)
                {
                    total += size;
                    free += left;
                }
                if (string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase))
                {
                    v["storage_used"] = used;
                    v["storage_system_size"] = Math.Round(size, 1);
                }
                // Only lettered drives (C:\) get a field; mount points such as / have no letter.
                else if (d.Name.Length >= 2 && d.Name[1] == ':' && char.IsLetter(d.Name[0]))
                {
                    var key = $"drive_{char.ToLowerInvariant(d.Name[0])}";
                    v[key] = used;
                    v[key + "_size"] = Math.Round(size, 1);
                    v[key + "_free"] = Math.Round(left, 1);
                    if (d.DriveType == DriveType.Network) v[key + "_net"] = true;
                }
            });
        }
        v["storage_total"] = Math.Round(total, 1);
        v["storage_free"] = Math.Round(free, 1);
    }

    static void ReadNvidia(Dictionary<string, object> v)
    {
        var start = new ProcessStartInfo("nvidia-smi",
            "--query-gpu=utilization.gpu,temperature.gpu,clocks.gr,power.draw,memory.used --format=csv,noheader,nounits")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        // Starting fails where nvidia-smi is not on the PATH; Try keeps that quiet.
        using var p = Process.Start(start)!;
        var first = p.StandardOutput.ReadLine();
        p.WaitForExit(5000);
        if (first is null) return;
        var parts = first.Split(',');
        string[] keys = ["gpu_load", "gpu_temp", "gpu_clock", "gpu_power", "gpu_mem_used"];
        // A value the card does not report reads "[N/A]" and is left out.
        for (var i = 0; i < keys.Length && i < parts.Length; i++)
            if (double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                v[keys[i]] = n;
    }

    /// <summary>Received and sent bytes over the interfaces that are up, loopback aside.</summary>
    static (long Down, long Up)? NetBytes()
    {
        try
        {
            long down = 0, up = 0;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var stats = nic.GetIPv4Statistics();
                down += stats.BytesReceived;
                up += stats.BytesSent;
            }
            return (down, up);
        }
        catch (Exception) { return null; }
    }

    static void Wmi(string wmiClass, Action<ManagementBaseObject> read)
        => Try(() =>
        {
            using var search = new ManagementObjectSearcher($"SELECT * FROM {wmiClass}");
            // The first instance only: the first processor, graphics card and board.
            foreach (var o in search.Get())
            {
                read(o);
                break;
            }
        });

    // A source that fails or is missing only leaves out its own keys.
    static void Try(Action read)
    {
        try { read(); }
        catch (Exception) { }
    }

    public void Dispose() => cpu?.Dispose();
}

/*
 * Lists every reportable value as a Field with a label and a group for the window. Key is the name
 * the user turns off, and Keys are all the raw values that travel with it. For adds one field per
 * drive found in a reading, and Engine.Pick uses For and Keys to choose what is sent. Format turns
 * one reading into display text for a field, picking units from the key.
 */
namespace RigCard;

// What the program can report, in words people understand.
internal sealed record Field(string Key, string Label, string Group, string[] Keys);

internal static class Fields
{
    /// <summary>
    /// Format recognises drive fields by this group, because their keys vary.
    /// </summary>
    public const string DrivesGroup = "Other drives";

    /// <summary>
    /// The key always comes first in Keys, followed by its companion values.
    /// </summary>
    static Field F(string key, string label, string group, params string[] extra)
        => new(key, label, group, [key, .. extra]);

    public static readonly Field[] All =
    [
        F("cpu_name",       "Processor name",      "Processor"),
        F("cpu_cores",      "Cores and threads",   "Processor", "cpu_threads"),
        F("cpu_load",       "CPU load",            "Processor"),
        F("cpu_clock",      "CPU clock",           "Processor"),

        F("gpu_name",       "Graphics card name",  "Graphics"),
        F("gpu_load",       "GPU load",            "Graphics"),
        F("gpu_temp",       "GPU temperature",     "Graphics"),
        F("gpu_clock",      "GPU clock",           "Graphics"),
        F("gpu_power",      "GPU power",           "Graphics"),
        F("gpu_vram",       "Video memory",        "Graphics"),
        F("gpu_mem_used",   "Video memory used",   "Graphics"),
        F("gpu_fan",        "GPU fan",             "Graphics"),

        F("ram_total",      "Memory size",         "Memory"),
        F("ram_used",       "Memory used",         "Memory", "ram_load"),

        F("storage_total",  "Total storage",       "Storage", "storage_free"),
        F("storage_used",   "Drive C: used",       "Storage", "storage_system_size"),

        F("board_name",     "Motherboard",         "System"),
        F("os",             "Windows version",     "System"),
        F("resolution",     "Screen resolution",   "System"),
        F("uptime",         "Uptime",              "System"),

        F("net_down",       "Download speed",      "Network"),
        F("net_up",         "Upload speed",        "Network"),

        F("battery",        "Battery",             "Power"),
    ];

    // All fields, plus one for each drive found in the values.
    public static IEnumerable<Field> For(IReadOnlyDictionary<string, object> values)
        => All.Concat(values.Keys.Select(k => DriveKey.Match(k))
            .Where(m => m.Success)
            .OrderBy(m => m.Value)
            .Select(m => Drive(m.Groups[1].Value[0], values.ContainsKey(m.Value + "_net"))));

    /// <summary>
    /// ('C', true) gives key drive_c, label "Drive C: (network)" and keys drive_c, drive_c_size and
    /// drive_c_free. Lowercasing keeps the key in the form DriveKey matches.
    /// </summary>
    public static Field Drive(char letter, bool network)
    {
        var key = $"drive_{char.ToLowerInvariant(letter)}";
        return new Field(key,
            $"Drive {char.ToUpperInvariant(letter)}:{(network ? " (network)" : "")}",
            DrivesGroup, [key, key + "_size", key + "_free"]);
    }

    public static string Format(Field field, IReadOnlyDictionary<string, object> v)
    {
        // Any IConvertible value is read as a double, and a missing key gives null.
        double? Dbl(string k) => v.TryGetValue(k, out var raw) && raw is IConvertible c ? Convert.ToDouble(c) : null;
        string? Str(string k) => v.TryGetValue(k, out var raw) ? raw as string : null;

        // These fields combine several values, so they are handled before the single-value rules.
        switch (field.Key)
        {
            case "cpu_cores":
                if (Dbl("cpu_cores") is not { } cores) return "";
                // cores 8 and threads 16 give "8 cores / 16 threads".
                return Dbl("cpu_threads") is { } threads ? $"{cores} cores / {threads} threads" : $"{cores} cores";
            case "ram_used":
                if (Dbl("ram_used") is not { } used) return "";
                // used 8192, total 16384 and load 50 give "8 GB of 16 GB (50%)".
                return Dbl("ram_total") is { } total
                    ? $"{Mb(used)} of {Mb(total)} ({Dbl("ram_load"):0}%)"
                    : Mb(used);
            case var _ when field.Group == DrivesGroup:
                // size 500 and free 200 give "300 GB used, 200 GB free of 500 GB".
                if (Dbl(field.Key + "_size") is not { } size || Dbl(field.Key + "_free") is not { } free) return "";
                return $"{Gb(size - free)} used, {Gb(free)} free of {Gb(size)}";
        }

        // Text values such as names and the Windows version are shown as they are.
        if (Str(field.Key) is { } text) return text;
        if (Dbl(field.Key) is not { } n) return "";
        // storage_total 500 with storage_free 125 gives "75% used of 500 GB". Without free, or
        // with a total of 0, it falls through to Gb alone. Clocks of 3600 show as "3.60 GHz".
        return field.Key switch
        {
            "storage_used"                      => Dbl("storage_system_size") is { } sys
                ? $"{n:0}% used of {Gb(sys)}"
                : $"{n:0}%",
            "storage_total" when Dbl("storage_free") is { } free && n > 0
                => $"{Math.Clamp((n - free) / n * 100, 0, 100):0}% used of {Gb(n)}",
            "cpu_load" or "gpu_load" or "battery" => $"{n:0}%",
            "gpu_temp"                          => $"{n:0} °C",
            "cpu_clock" or "gpu_clock"          => n >= 1000 ? $"{n / 1000:0.00} GHz" : $"{n:0} MHz",
            "gpu_power"                         => $"{n:0} W",
            "gpu_fan"                           => $"{n:0} RPM",
            "storage_total"                     => Gb(n),
            "gpu_mem_used" or "gpu_vram" or "ram_total" => Mb(n),
            "net_down" or "net_up"              => n >= 1000 ? $"{n / 1000:0.#} Mbit/s" : $"{n:0} kbit/s",
            "uptime"                            => Duration((long)n),
            _                                   => n.ToString("0.##"),
        };
    }

    /// <summary>
    /// 1536 gives "1.5 GB", and 512 gives "512 MB".
    /// </summary>
    static string Mb(double mb) => mb >= 1024 ? $"{mb / 1024:0.#} GB" : $"{mb:0} MB";
    /// <summary>
    /// 9.46 gives "9.5 GB", and 250 gives "250 GB".
    /// </summary>
    static string Gb(double gb) => gb >= 1000 ? $"{gb / 1024:0.#} TB" : gb >= 10 ? $"{gb:0} GB" : $"{gb:0.#} GB";

    static string Duration(long s)
    {
        // 93784 seconds give "1d 2h", and 3900 give "1h 5m".
        var d = s / 86400; var h = s % 86400 / 3600; var m = s % 3600 / 60;
        return d > 0 ? $"{d}d {h}h" : h > 0 ? $"{h}h {m}m" : $"{m}m";
    }

    /// <summary>
    /// Matches only drive_ plus one lowercase letter, so drive_c_size and drive_c_net add no fields
    /// of their own.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DriveKey = new("^drive_([a-z])$");
}

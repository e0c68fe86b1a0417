// Stand-in for the LibreHardwareMonitorLib device library: the Linux readings behind it, named as
// the library names its sensors.

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// CPU load from the counters of /proc/stat, taken between two updates (the first update measures
/// from boot), and the clock of each logical CPU from /proc/cpuinfo. The temperature comes from
/// /sys/class/thermal, the package zone when there is one.
/// </summary>
internal class ProcCpu : IHardware
{
    internal const string StatPath = "/proc/stat";
    private const string CpuInfoPath = "/proc/cpuinfo";
    private const string ThermalPath = "/sys/class/thermal";

    private readonly Sensor _total = new("CPU Total", SensorType.Load);
    private readonly Sensor _coreMax = new("CPU Core Max", SensorType.Load);
    private readonly Sensor _package = new("CPU Package", SensorType.Temperature);
    private readonly Sensor[] _clocks;
    private readonly string? _thermalZone;
    private readonly Dictionary<string, (ulong Idle, ulong Total)> _previous = new();

    public ProcCpu()
    {
        if (Directory.Exists(ThermalPath))
        {
            var zones = Directory.GetDirectories(ThermalPath, "thermal_zone*").Where(z => File.Exists(Path.Combine(z, "temp"))).OrderBy(z => z).ToList();
            _thermalZone = zones.FirstOrDefault(z => ReadText(Path.Combine(z, "type")) == "x86_pkg_temp") ?? zones.FirstOrDefault();
        }
        _clocks = ReadClocks().Select((_, i) => new Sensor($"CPU Core #{i + 1}", SensorType.Clock)).ToArray();
        var sensors = new List<ISensor> { _total, _coreMax };
        sensors.AddRange(_clocks);
        if (_thermalZone != null) sensors.Add(_package);
        Sensors = sensors.ToArray();
    }

    public HardwareType HardwareType => HardwareType.Cpu;
    public ISensor[] Sensors { get; }

    public void Update()
    {
        float coreMax = 0;
        foreach (string line in File.ReadLines(StatPath).Where(l => l.StartsWith("cpu")))
        {
            string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // user nice system idle iowait irq softirq steal; guest time is already inside user.
            ulong[] ticks = fields.Skip(1).Take(8).Select(ulong.Parse).ToArray();
            ulong idle = ticks[3] + (ticks.Length > 4 ? ticks[4] : 0);
            ulong total = ticks.Aggregate(0UL, (sum, t) => sum + t);
            _previous.TryGetValue(fields[0], out var before);
            _previous[fields[0]] = (idle, total);
            float load = total > before.Total ? 100f * (1f - (float)(idle - before.Idle) / (total - before.Total)) : 0f;

            if (fields[0] == "cpu") _total.Value = load;
            else coreMax = Math.Max(coreMax, load);
        }
        _coreMax.Value = coreMax;

        float[] clocks = ReadClocks();
        for (int i = 0; i < _clocks.Length && i < clocks.Length; i++) _clocks[i].Value = clocks[i];

        if (_thermalZone != null && int.TryParse(ReadText(Path.Combine(_thermalZone, "temp")), out int milliDegrees))
        {
            _package.Value = milliDegrees / 1000f;
        }
    }

    /// <summary>
    /// MHz of each logical CPU; empty where the kernel gives none (some ARM machines).
    /// </summary>
    private static float[] ReadClocks() =>
        File.Exists(CpuInfoPath)
            ? File.ReadLines(CpuInfoPath).Where(l => l.StartsWith("cpu MHz")).Select(l => float.Parse(l.Split(':')[1], System.Globalization.CultureInfo.InvariantCulture)).ToArray()
            : Array.Empty<float>();

    private static string? ReadText(string path)
    {
        try { return File.ReadAllText(path).Trim(); }
        catch { return null; }
    }
}

/// <summary>
/// Memory from /proc/meminfo, in GB as the library gives it.
/// </summary>
internal class ProcMemory : IHardware
{
    internal const string MemInfoPath = "/proc/meminfo";

    private readonly Sensor _load = new("Memory", SensorType.Load);
    private readonly Sensor _used = new("Memory Used", SensorType.Data);
    private readonly Sensor _available = new("Memory Available", SensorType.Data);

    public ProcMemory()
    {
        Sensors = new ISensor[] { _load, _used, _available };
    }

    public HardwareType HardwareType => HardwareType.Memory;
    public ISensor[] Sensors { get; }

    public void Update()
    {
        var kilobytes = File.ReadLines(MemInfoPath)
            .Select(l => l.Split(':'))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => ulong.Parse(p[1].Replace("kB", "").Trim()));
        float totalGb = kilobytes["MemTotal"] / 1048576f;
        float availableGb = kilobytes["MemAvailable"] / 1048576f;

        _used.Value = totalGb - availableGb;
        _available.Value = availableGb;
        _load.Value = totalGb > 0 ? 100f * (totalGb - availableGb) / totalGb : 0f;
    }
}

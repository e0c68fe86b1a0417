using BrinoRio.Core.Models;
using LibreHardwareMonitor.Hardware;

namespace BrinoRio.Core.Providers;

/// <summary>
/// Reads the CPU, GPU, memory and storage sensors through LibreHardwareMonitor into the telemetry
/// snapshot. The one instance publishes itself as Instance when it is created.
/// </summary>
public class HardwareSensorProvider
{
    private readonly object _lock = new();
    private Computer _computer = new();

    public static HardwareSensorProvider? Instance { get; private set; }

    /// <summary>
    /// The CPU temperature of the last reading, in °C; 0 while the sensor gives nothing (for
    /// example before the PawnIO driver is loaded).
    /// </summary>
    public float CpuTemp { get; private set; }

    public HardwareSensorProvider()
    {
        Instance = this;
        Open();
    }

    private void Open()
    {
        _computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMemoryEnabled = true, IsStorageEnabled = true };
        try
        {
            _computer.Open();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HardwareSensorProvider] Error opening sensors: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the library again, so a sensor driver installed after start is picked up.
    /// </summary>
    public void RetryInit()
    {
        lock (_lock)
        {
            try { _computer.Close(); } catch { }
            Open();
        }
    }

    public bool IsSensorAvailable(string key) => key == "cpu_temp" && CpuTemp > 0;

    /// <summary>
    /// CPU load, temperature, clock and power, and one entry per GPU.
    /// </summary>
    public void ReadProcessorsAndGpus(HardwareData data)
    {
        lock (_lock)
        {
            var gpus = new List<GpuData>();
            foreach (IHardware hardware in _computer.Hardware)
            {
                if (hardware.HardwareType == HardwareType.Cpu)
                {
                    hardware.Update();
                    data.Cpu.Load = Round(First(hardware, SensorType.Load, "CPU Total"));
                    data.Cpu.MaxCoreLoad = Math.Round(First(hardware, SensorType.Load, "CPU Core Max"), 1);
                    // Intel names the package sensor "CPU Package", AMD "Core (Tctl/Tdie)".
                    data.Cpu.Temp = Round(First(hardware, SensorType.Temperature, "CPU Package", "Core (Tctl"));
                    // Intel names its core clocks "CPU Core #n" ("P-Core #n" and "E-Core #n" on hybrid
                    // CPUs), AMD "Core #n".
                    data.Cpu.Clock = Math.Round(Values(hardware, SensorType.Clock, "CPU Core", "Core #", "P-Core #", "E-Core #").DefaultIfEmpty().Max());
                    data.Cpu.Power = Math.Round(First(hardware, SensorType.Power, "CPU Package", "Package"), 1);
                }
                else if (hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
                {
                    hardware.Update();
                    gpus.Add(new GpuData
                    {
                        Load = Round(First(hardware, SensorType.Load, "GPU Core")),
                        Temperature = Math.Round(First(hardware, SensorType.Temperature, "GPU Core"), 1),
                        TemperatureHotspot = Math.Round(First(hardware, SensorType.Temperature, "GPU Hot Spot"), 1),
                        VramUsage = Math.Round(First(hardware, SensorType.SmallData, "GPU Memory Used")),
                        VramTotal = Math.Round(First(hardware, SensorType.SmallData, "GPU Memory Total")),
                        Clock = Math.Round(First(hardware, SensorType.Clock, "GPU Core")),
                        Power = Math.Round(First(hardware, SensorType.Power, "GPU Package", "GPU Power"), 1),
                        Fan = Math.Round(First(hardware, SensorType.Control, "GPU Fan"), 1)
                    });
                }
            }
            data.Gpus = gpus;
            CpuTemp = data.Cpu.Temp;
        }
    }

    /// <summary>
    /// RAM use, and the read and write rates summed over all drives in MB/s.
    /// </summary>
    public void ReadMemoryAndStorage(HardwareData data)
    {
        lock (_lock)
        {
            double readBytes = 0, writeBytes = 0;
            foreach (IHardware hardware in _computer.Hardware)
            {
                // The library also lists each memory module as Memory hardware, without these sensors.
                if (hardware.HardwareType == HardwareType.Memory && hardware.Sensors.Any(s => s.SensorType == SensorType.Data && s.Name == "Memory Used"))
                {
                    hardware.Update();
                    float used = First(hardware, SensorType.Data, "Memory Used");
                    data.Ram.Percent = Round(First(hardware, SensorType.Load, "Memory"));
                    data.Ram.UsedGb = Math.Round(used, 1);
                    data.Ram.TotalGb = Math.Round(used + First(hardware, SensorType.Data, "Memory Available"), 1);
                }
                else if (hardware.HardwareType == HardwareType.Storage)
                {
                    hardware.Update();
                    readBytes += First(hardware, SensorType.Throughput, "Read Rate");
                    writeBytes += First(hardware, SensorType.Throughput, "Write Rate");
                }
            }
            data.Disk.ReadMbps = Math.Round(readBytes / (1024 * 1024), 1);
            data.Disk.WriteMbps = Math.Round(writeBytes / (1024 * 1024), 1);
        }
    }

    /// <summary>
    /// Values of the sensors of a type whose names start with one of the prefixes, in the
    /// library's order.
    /// </summary>
    private static IEnumerable<float> Values(IHardware hardware, SensorType type, params string[] namePrefixes) =>
        hardware.Sensors.Where(s => s.SensorType == type && s.Value.HasValue && namePrefixes.Any(p => s.Name.StartsWith(p, StringComparison.Ordinal))).Select(s => s.Value!.Value);

    /// <summary>
    /// The first such value, or 0 when no sensor gives one.
    /// </summary>
    private static float First(IHardware hardware, SensorType type, params string[] namePrefixes) =>
        Values(hardware, type, namePrefixes).FirstOrDefault();

    /// <summary>
    /// Rounds a float field to one decimal; the double fields round with Math.Round in their own type.
    /// </summary>
    private static float Round(float value) => MathF.Round(value, 1);
}

// Stand-in for the LibreHardwareMonitorLib device library: only the members this program calls.

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage
}

public enum SensorType
{
    Clock,
    Temperature,
    Load,
    Power,
    Data,
    SmallData,
    Control,
    Throughput
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }

    /// <summary>
    /// Reads the hardware again; sensor values change only here.
    /// </summary>
    void Update();
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

internal class Sensor : ISensor
{
    public Sensor(string name, SensorType sensorType)
    {
        Name = name;
        SensorType = sensorType;
    }

    public string Name { get; }
    public SensorType SensorType { get; }
    public float? Value { get; set; }
}

// Stand-in for the LibreHardwareMonitorLib device library: only the members this program calls.
// On Linux it reads the machine through /proc and /sys; elsewhere it reports no hardware.

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// The hardware groups to read are chosen before Open. Close empties the hardware list.
/// </summary>
public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware.AsReadOnly();

    public void Open()
    {
        _hardware.Clear();
        if (!OperatingSystem.IsLinux()) return;
        if (IsCpuEnabled && File.Exists(ProcCpu.StatPath)) _hardware.Add(new ProcCpu());
        if (IsMemoryEnabled && File.Exists(ProcMemory.MemInfoPath)) _hardware.Add(new ProcMemory());
    }

    public void Close() => _hardware.Clear();
}

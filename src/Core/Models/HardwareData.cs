namespace BrinoRio.Core.Models;

/// <summary>
/// One telemetry snapshot, reused and refilled by every collection pass. It is broadcast to phones
/// and browser pages as camelCase JSON, so the property names are the protocol.
/// </summary>
public class HardwareData
{
    public int Fps { get; set; }
    public double Fps1Low { get; set; }
    public double Fps01Low { get; set; }
    public double FrameTime { get; set; }
    public double PresentLatency { get; set; }

    /// <summary>
    /// The alias of the game when it has one; RawGameName is the detected name.
    /// </summary>
    public string? GameName { get; set; }
    public string? RawGameName { get; set; }
    public uint ProcessId { get; set; }
    public double ProcessRamMb { get; set; }

    public CpuData Cpu { get; set; } = new CpuData();
    public List<GpuData> Gpus { get; set; } = new List<GpuData>();
    public RamData Ram { get; set; } = new RamData();
    public DiskData Disk { get; set; } = new DiskData();

    public string StartupMode { get; set; } = "";
    public bool IsAdmin { get; set; }
    public bool FirewallOk { get; set; }
    public bool PortAvailable { get; set; }
    public bool PresentMonExists { get; set; }
    /// <summary>
    /// 0 = not elevated, 2 = elevated, 3 = elevated and reading a game's FPS.
    /// </summary>
    public int MonitorState { get; set; }
    public GameArtwork? Artwork { get; set; }
    public string? Language { get; set; }
}

/// <summary>
/// Load in percent, temperature in °C, clock in MHz, power in W.
/// </summary>
public class CpuData
{
    public float Load { get; set; }
    public float Temp { get; set; }
    public double Clock { get; set; }
    public double Power { get; set; }
    public double MaxCoreLoad { get; set; }
}

/// <summary>
/// VRAM in MB, fan in percent; the other units as in CpuData.
/// </summary>
public class GpuData
{
    public float Load { get; set; }
    public double Temperature { get; set; }
    public double TemperatureHotspot { get; set; }
    public double VramUsage { get; set; }
    public double VramTotal { get; set; }
    public double Clock { get; set; }
    public double Power { get; set; }
    public double Fan { get; set; }
}

public class RamData
{
    public float Percent { get; set; }
    public double UsedGb { get; set; }
    public double TotalGb { get; set; }
}

public class DiskData
{
    public double ReadMbps { get; set; }
    public double WriteMbps { get; set; }
}

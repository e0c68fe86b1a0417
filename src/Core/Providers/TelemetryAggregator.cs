using BrinoRio.Core.Models;

namespace BrinoRio.Core.Providers;

/// <summary>
/// Fills the telemetry snapshot at the scheduler's three cadences: the game's frames on the fast
/// one, CPU and GPU sensors on the medium one, memory and disks on the slow one.
/// </summary>
public class TelemetryAggregator
{
    private readonly HardwareSensorProvider _sensors;
    private readonly PresentMonProvider _presentMon;

    public TelemetryAggregator(HardwareSensorProvider sensors, PresentMonProvider presentMon)
    {
        _sensors = sensors;
        _presentMon = presentMon;
    }

    public ValueTask CollectFastAsync(HardwareData data) => _presentMon.ReadAsync(data);

    public Task CollectMediumAsync(HardwareData data)
    {
        _sensors.ReadProcessorsAndGpus(data);
        return Task.CompletedTask;
    }

    public Task CollectSlowAsync(HardwareData data)
    {
        _sensors.ReadMemoryAndStorage(data);
        return Task.CompletedTask;
    }
}

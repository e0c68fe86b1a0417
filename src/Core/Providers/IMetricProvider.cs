using BrinoRio.Core.Models;

namespace BrinoRio.Core.Providers;

/// <summary>
/// A source of telemetry that writes its readings into the shared snapshot.
/// </summary>
public interface IMetricProvider
{
    ValueTask ReadAsync(HardwareData data);
}

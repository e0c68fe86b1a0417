using BrinoRio.Core.Models;
using BrinoRio.Core.Providers;
using Xunit;

namespace BrinoRio.Tests;

public class TelemetryAggregatorTests
{
    [Fact]
    public async Task CollectorFillsCpuAndRamFromTheMachine()
    {
        using var presentMon = new PresentMonProvider();
        var aggregator = new TelemetryAggregator(new HardwareSensorProvider(), presentMon);
        var data = new HardwareData();

        // All three tiers run before asserting, so the test passes whichever tier fills each
        // field.
        await aggregator.CollectFastAsync(data);
        await aggregator.CollectMediumAsync(data);
        await aggregator.CollectSlowAsync(data);

        // The lower bound of 0.1 makes a reading stuck at zero fail.
        Assert.InRange(data.Cpu.Load, 0.1f, 100f);
        Assert.True(data.Cpu.Clock > 0);
        Assert.True(data.Ram.TotalGb > 0);
        Assert.InRange(data.Ram.UsedGb, 0.1, data.Ram.TotalGb);
        Assert.InRange(data.Ram.Percent, 0.1f, 100f);
        // FPS is expected to stay 0 here.
        Assert.Equal(0, data.Fps);
    }
}

using BrinoRio.Services;
using Xunit;

namespace BrinoRio.Tests;

public class DeviceModelResolverServiceTests
{
    [Fact]
    public void ResolvesKnownModelCodeWithVendorPrefixToCommercialName()
    {
        // The vendor word before the model code is dropped, and the code matches regardless of
        // case.
        Assert.Equal("POCO X7 Pro", DeviceModelResolverService.ResolveDeviceName("Xiaomi 2412DPC0AG"));
        Assert.Equal("Galaxy S23", DeviceModelResolverService.ResolveDeviceName("samsung sm-s911b"));
    }

    [Fact]
    public void UnknownOrBlankNameComesBackTrimmed()
    {
        Assert.Equal("XYZ-123", DeviceModelResolverService.ResolveDeviceName("  XYZ-123 "));
        // Whitespace-only input becomes an empty string.
        Assert.Equal("", DeviceModelResolverService.ResolveDeviceName("   "));
    }
}

using System.Reflection;
using System.Text;
using BrinoRio.Services;
using Xunit;

namespace BrinoRio.Tests;

public class LicenseManagerTests
{
    /// <summary>
    /// The payload is what a PRO token carries; the signature is made up, so it cannot match.
    /// </summary>
    [Fact]
    public void EmptyAndForgedEntitlementTokensAreRefused()
    {
        var license = LicenseManager.Instance;
        // The remote sync timer fires after 2 s and reaches for the WPF application, which is not
        // here and would end the test host; the test stops it first.
        ((Timer)typeof(LicenseManager).GetField("_remoteSyncTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(license)!).Dispose();

        string payload = "{\"status\":\"PRO\",\"orderId\":\"FORGED\",\"timestamp\":1700000000}";
        string forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + new string('0', 64);

        Assert.False(license.ValidateAndApplyEntitlement(""));
        Assert.False(license.ValidateAndApplyEntitlement(forged));
        Assert.False(license.IsPro);
        Assert.Null(license.State.EntitlementToken);
    }
}

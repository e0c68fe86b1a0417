using BrinoRio.Services;
using Xunit;

namespace BrinoRio.Tests;

public class CloudManifestManagerTests
{
    /// <summary>
    /// The manifest comes from the cache file, as the worker starts from it, without the worker's
    /// fetch.
    /// </summary>
    [Fact]
    public void BannersAreListedUntilSeenButACriticalOneStays()
    {
        // This overwrites the real cache file under the user's local application data.
        string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "manifest_cache.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        File.WriteAllText(cachePath, """
            {"manifestVersion": 1, "content": {"announcements": [
              {"id": "welcome", "type": "info", "title": "Welcome"},
              {"id": "outage", "type": "critical", "title": "Outage", "display": {"banner": true, "toast": true}},
              {"id": "toast-only", "type": "info", "title": "News", "display": {"banner": false, "toast": true}}
            ]}}
            """);
        var manager = CloudManifestManager.Instance;
        manager.UpdateCurrentManifest(new CloudManifestCache().LoadCachedManifest()!);

        // "toast-only" is left out because its display turns the banner off. "welcome" has no
        // display block and still counts as a banner.
        Assert.Equal(new[] { "welcome", "outage" }, manager.GetActiveBanners().Select(a => a.Id));

        manager.MarkAnnouncementAsSeen("welcome");
        manager.MarkAnnouncementAsSeen("outage");

        // A critical announcement stays listed after it is marked seen.
        Assert.Equal(new[] { "outage" }, manager.GetActiveBanners().Select(a => a.Id));
    }
}

/*
 * Defines two JSON shapes: a per-user record of the Ids already seen, where the worker stores
 * toast marks in SeenNews as the Id plus "_toast", and a download record holding a timestamp, an
 * ETag and an expiry, all as strings.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRio.Services
{
    /// <summary>
    /// Both lists start out empty, so when a key is absent from the JSON, Contains and Add still
    /// work.
    /// </summary>
    public class CloudManifestState
    {
        [JsonPropertyName("seenAnnouncements")]
        public List<string> SeenAnnouncements { get; set; } = new List<string>();

        [JsonPropertyName("seenNews")]
        public List<string> SeenNews { get; set; } = new List<string>();
    }

    public class CloudManifestMetadata
    {
        [JsonPropertyName("downloadedAt")]
        public string DownloadedAt { get; set; }

        [JsonPropertyName("etag")]
        public string Etag { get; set; }

        [JsonPropertyName("expiresAt")]
        public string ExpiresAt { get; set; }
    }
}

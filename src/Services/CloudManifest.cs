/*
 * Data types that System.Text.Json fills from a manifest document: a version, configuration
 * (minimum app versions, a polling interval, named feature flags) and content (links,
 * announcements, news). JsonPropertyName ties each property to its exact JSON key, and the
 * initializers supply defaults that stay in place when a key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrinoRio.Services
{
    public class CloudManifest
    {
        /// <summary>
        /// A missing key leaves 0.
        /// </summary>
        [JsonPropertyName("manifestVersion")]
        public int ManifestVersion { get; set; }

        [JsonPropertyName("configuration")]
        public ManifestConfiguration Configuration { get; set; } = new ManifestConfiguration();

        [JsonPropertyName("content")]
        public ManifestContent Content { get; set; } = new ManifestContent();
    }

    public class ManifestConfiguration
    {
        [JsonPropertyName("compatibility")]
        public CompatibilityConfig Compatibility { get; set; } = new CompatibilityConfig();

        [JsonPropertyName("polling")]
        public PollingConfig Polling { get; set; } = new PollingConfig();

        /// <summary>
        /// Flags are keyed by name; the default dictionary compares keys case-sensitively.
        /// </summary>
        [JsonPropertyName("features")]
        public Dictionary<string, FeatureConfig> Features { get; set; } = new Dictionary<string, FeatureConfig>();
    }

    public class PollingConfig
    {
        /// <summary>
        /// A manifest without the key keeps 6 hours.
        /// </summary>
        [JsonPropertyName("intervalHours")]
        public int IntervalHours { get; set; } = 6;
    }

    public class CompatibilityConfig
    {
        /// <summary>
        /// Versions are kept as plain strings; nothing in these types parses or compares them.
        /// </summary>
        [JsonPropertyName("minimumDesktop")]
        public string MinimumDesktop { get; set; } = "1.0.0";

        [JsonPropertyName("minimumMobile")]
        public string MinimumMobile { get; set; } = "2.1.0";
    }

    public class FeatureConfig
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Nullable so that an absent key stays null and can be told apart from an explicit false
        /// or 0.
        /// </summary>
        [JsonPropertyName("beta")]
        public bool? Beta { get; set; }

        [JsonPropertyName("minimumSessions")]
        public int? MinimumSessions { get; set; }

        [JsonPropertyName("minimumMinutes")]
        public int? MinimumMinutes { get; set; }
    }

    public class ManifestContent
    {
        [JsonPropertyName("links")]
        public Dictionary<string, string> Links { get; set; } = new Dictionary<string, string>();

        [JsonPropertyName("announcements")]
        public List<Announcement> Announcements { get; set; } = new List<Announcement>();

        [JsonPropertyName("news")]
        public List<NewsItem> News { get; set; } = new List<NewsItem>();
    }

    public class Announcement
    {
        /// <summary>
        /// CloudManifestManager matches seen state by Id and compares Type against "info",
        /// "success" and "critical".
        /// </summary>
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        /// <summary>
        /// An announcement without target_lang gets "all".
        /// </summary>
        [JsonPropertyName("target_lang")]
        public string TargetLang { get; set; } = "all";

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("link")]
        public string? Link { get; set; }

        /// <summary>
        /// Both display flags default to true, so an announcement without a display block counts as
        /// a banner in GetActiveBanners.
        /// </summary>
        [JsonPropertyName("display")]
        public DisplayConfig Display { get; set; } = new DisplayConfig();
    }

    public class DisplayConfig
    {
        [JsonPropertyName("banner")]
        public bool Banner { get; set; } = true;

        [JsonPropertyName("toast")]
        public bool Toast { get; set; } = true;
    }

    public class NewsItem
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        /// <summary>
        /// The date is kept as raw text and is never parsed here.
        /// </summary>
        [JsonPropertyName("date")]
        public string? Date { get; set; }

        [JsonPropertyName("link")]
        public string? Link { get; set; }
    }

    /// <summary>
    /// Matches JSON shaped like {"fields":{"jsonContent":{"stringValue":"..."}}}; these three types
    /// have no initializers, so a missing level deserializes to null.
    /// </summary>
    public class FirestoreDocumentWrapper
    {
        [JsonPropertyName("fields")]
        public FirestoreFields Fields { get; set; }
    }

    public class FirestoreFields
    {
        [JsonPropertyName("jsonContent")]
        public FirestoreStringValue JsonContent { get; set; }
    }

    public class FirestoreStringValue
    {
        [JsonPropertyName("stringValue")]
        public string StringValue { get; set; }
    }
}

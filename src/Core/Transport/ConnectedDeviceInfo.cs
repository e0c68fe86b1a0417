/*
 * Holds a snapshot of a connected device, serialized under camel-case JSON names; unset properties
 * fall back to placeholder defaults so a partly filled object still serializes.
 */
using System.Text.Json.Serialization;

namespace BrinoRio.Core.Transport
{
    public class ConnectedDeviceInfo
    {
        [JsonPropertyName("deviceName")]
        public string DeviceName { get; set; } = "Android Device";

        [JsonPropertyName("androidVersion")]
        public string AndroidVersion { get; set; } = "Android";

        [JsonPropertyName("connectionType")]
        public string ConnectionType { get; set; } = "wifi";

        [JsonPropertyName("clientIp")]
        public string ClientIp { get; set; } = "";

        /// <summary>
        /// Defaults to -1, so a missing reading stays distinguishable from a real battery level of
        /// zero.
        /// </summary>
        [JsonPropertyName("batteryLevel")]
        public int BatteryLevel { get; set; } = -1;

        [JsonPropertyName("isCharging")]
        public bool IsCharging { get; set; }

        [JsonPropertyName("connectedAt")]
        public string ConnectedAt { get; set; } = "";

        [JsonPropertyName("lastUpdateMs")]
        public long LastUpdateMs { get; set; }
    }
}

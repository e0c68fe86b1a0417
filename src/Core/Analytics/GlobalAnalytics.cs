using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BrinoRio.Core.Analytics;

/// <summary>
/// Sends analytics events through the GA4 measurement protocol, as the onboarding event is sent.
/// The measurement id and secret are placeholders; a failed send is swallowed.
/// </summary>
public static class GlobalAnalytics
{
    private const string MeasurementId = "YOUR_MEASUREMENT_ID_HERE";
    private const string ApiSecret = "YOUR_API_SECRET_HERE";
    private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The parameters may be any object that serializes to a JSON object (an anonymous object or a
    /// dictionary). Events carry the stable device id as client id.
    /// </summary>
    public static async Task SendEventAsync(string name, object? parameters = null)
    {
        try
        {
            string endpoint = $"https://www.google-analytics.com/mp/collect?measurement_id={MeasurementId}&api_secret={ApiSecret}";
            var payload = new
            {
                client_id = FirebaseTelemetryManager.Instance.DeviceId,
                events = new[]
                {
                    new { name, @params = parameters ?? new { } }
                }
            };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            await _client.PostAsync(endpoint, content);
        }
        catch { }
    }
}

using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BrinoRio.Core.Analytics;

namespace BrinoRio.Services
{
    /// <summary>
    /// Requests to the licence back end made on the user's behalf. The back end alone decides what
    /// is unlocked; nothing here unlocks anything on this machine.
    /// </summary>
    public class LicenseApiClient
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Asks the back end to make sku this device's free SKU, then re-reads the unlocks from it,
        /// so the panel shows whatever the back end granted. A refusal or a network failure is only
        /// logged.
        /// </summary>
        public async Task SetFreeSkuAsync(string sku)
        {
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(new { sku, deviceId = FirebaseTelemetryManager.Instance.DeviceId }), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await _httpClient.PostAsync(LicenseManager.BackendBaseUrl + "/config/free-sku", content);
                Console.WriteLine($"[LicenseApiClient] SetFreeSkuAsync({sku}): {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LicenseApiClient] SetFreeSkuAsync error: " + ex.Message);
            }
            await LicenseManager.Instance.FetchRemoteUnlocksAsync();
        }
    }
}

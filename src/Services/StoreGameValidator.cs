using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BrinoRio.Native;

namespace BrinoRio.Services
{
    /// <summary>
    /// Checks and forwards a DraneDex Turbo Game subscription to QuadaRel.
    /// </summary>
    public static class StoreGameValidator
    {
        private const string SubmissionUrl = "https://codes.quadarel.example/api/turbo-game/submissions";
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// The text shown when the panel tests a store game: the subscription, this machine as
        /// Windows reports it, and the hardware the panel sent.
        /// </summary>
        public static string GenerateHardwareVerificationReport(string hwRaw, string subId)
        {
            var report = new StringBuilder();
            report.AppendLine("Assinatura: " + (string.IsNullOrWhiteSpace(subId) ? "(nenhuma)" : subId));
            report.AppendLine($"Sistema: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
            report.AppendLine("Processadores lógicos: " + Environment.ProcessorCount);
            report.AppendLine("GPU: " + SystemSlotScanner.GetDominantGpuVendor());
            report.AppendLine("Administrador: " + (Environment.IsPrivilegedProcess ? "sim" : "não"));
            report.AppendLine("Hardware informado: " + (string.IsNullOrWhiteSpace(hwRaw) ? "(não testado)" : hwRaw));
            return report.ToString();
        }

        /// <summary>
        /// Sends the subscription to QuadaRel, which issues the licence key on the subscriber's
        /// dashboard. A failure is only logged.
        /// </summary>
        public static async Task ForwardSubmissionToQuadaRelAsync(string subId, string email, string whatsapp, bool hardwareTested, string hardwareRaw)
        {
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(new { subId, email, whatsapp, hardwareTested, hardwareRaw }), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await _httpClient.PostAsync(SubmissionUrl, content);
                Console.WriteLine($"[StoreGameValidator] Submission {subId}: {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[StoreGameValidator] Submission error: " + ex.Message);
            }
        }
    }
}

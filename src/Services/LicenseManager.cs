/*
 * Keeps this app's paid status for the current Windows user in a file that the Windows data
 * protection API encrypts, and syncs it with a backend. The single instance loads and checks the
 * stored state when it is built, then starts a timer that calls FetchRemoteUnlocksAsync. That call
 * reads the remote free SKUs and the global PRO flag, and then looks for a newly approved or
 * revoked Pix purchase for this device. Purchases arrive from the backend, the store path and
 * mobile sync. Each one is a token of the form base64(payload).hexHMAC, checked with
 * ComputeSignature, and every change ends in SaveState. NotifyLicenseStatus then pushes the new
 * status to the UI and to socket clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrinoRio.Core.Analytics;
using BrinoRio.Core.Transport;

namespace BrinoRio.Services
{
    // Manager that maintains the entitlement cache in an encrypted file
    public class LicenseManager
    {
        /// <summary>
        /// Lazy gives thread-safe creation on first access, so the constructor's file load and
        /// timer start happen once, whenever Instance is first read.
        /// </summary>
        private static readonly Lazy<LicenseManager> _instance = new Lazy<LicenseManager>(() => new LicenseManager());
        public static LicenseManager Instance => _instance.Value;

        /// <summary>
        /// Key for every HMAC that signs and checks entitlement tokens; changing it makes every
        /// token already saved fail VerifyCachedEntitlement on the next load.
        /// </summary>
        private const string EntitlementSecret = "<ENTITLEMENT_SECRET>";
        internal const string BackendBaseUrl = "https://license-backend.example/api/v1";
        /// <summary>
        /// Order id that the store purchase path writes by default; FetchRemoteUnlocksAsync skips
        /// the Pix revocation check for state that carries it.
        /// </summary>
        private const string MicrosoftStoreOrderId = "MSSTORE_PURCHASE";

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; the .dat file only decrypts with the
        /// same bytes and the same Windows user.
        /// </summary>
        private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("<ENTROPY_PLACEHOLDER>");
        /// <summary>
        /// Short timeout for the background polls (config and device checks), which run on the
        /// timer without a user waiting.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Longer timeout for the OTP request and verify calls, which the user starts directly.
        /// </summary>
        private static readonly HttpClient _apiHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public LicenseState State { get; private set; }

        /// <summary>
        /// Set only from the remote config; when true, IsPro holds even if the local state is FREE.
        /// </summary>
        public bool IsProGlobalRemote { get; private set; }

        /// <summary>
        /// True if either the local signed state or the remote global flag says PRO; a null State
        /// counts as not PRO.
        /// </summary>
        public bool IsPro => (State?.IsPro ?? false) || IsProGlobalRemote;

        /// <summary>
        /// Case-insensitive, so "Theme" and "theme" count as one SKU; the whole set is replaced on
        /// each successful fetch, never merged.
        /// </summary>
        public HashSet<string> RemoteFreeSkus { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Empty string, not null, when the backend sends no weekly SKU, so callers can compare it
        /// without a null check.
        /// </summary>
        public string WeeklyFreeSku { get; private set; } = string.Empty;
        
        private readonly string _filePathJson;
        private readonly string _filePathDat;
        private Timer _remoteSyncTimer;

        private LicenseManager()
        {
            // State lives under the local app data folder; CreateDirectory does nothing if the
            // folder already exists.
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexApp");
        System.IO.Directory.CreateDirectory(dir);
            _filePathJson = System.IO.Path.Combine(dir, "license_state.json");
            _filePathDat = System.IO.Path.Combine(dir, "license_state.dat");
            
            // Loading must come before the timer starts, because FetchRemoteUnlocksAsync reads
            // State to choose between the pending and revoked checks.
            LoadState();

            // First fetch runs 2 seconds after construction, then every 30 minutes; the callback
            // is fire-and-forget, so FetchRemoteUnlocksAsync catches everything itself.
            _remoteSyncTimer = new Timer(async _ => await FetchRemoteUnlocksAsync(), null, TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(30));
        }

        public async Task FetchRemoteUnlocksAsync()
        {
            try
            {
                // A network failure or timeout jumps to the catch below, so the Pix checks further
                // down are also skipped for this round.
                string json = await _httpClient.GetStringAsync(BackendBaseUrl + "/config/unlocks");
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    // If "success" is present but not a JSON boolean, GetBoolean throws and the
                    // whole fetch ends in the catch.
                    if (root.TryGetProperty("success", out JsonElement success) && success.GetBoolean())
                    {
                        // Built as a new set instead of editing RemoteFreeSkus, so readers on
                        // other threads never see a half-filled set.
                        var skus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (root.TryGetProperty("freeSkus", out JsonElement freeSkus) && freeSkus.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement item in freeSkus.EnumerateArray())
                            {
                                string sku = item.GetString();
                                if (!string.IsNullOrWhiteSpace(sku))
                                {
                                    skus.Add(sku);
                                }
                            }
                        }

                        bool proGlobal = false;
                        if (root.TryGetProperty("isProGlobal", out JsonElement proGlobalElement))
                        {
                            // Accepts a JSON true or the exact string "true"; "True", 1 or any
                            // other value counts as false.
                            proGlobal = proGlobalElement.ValueKind == JsonValueKind.True
                                || (proGlobalElement.ValueKind == JsonValueKind.String && proGlobalElement.GetString() == "true");
                        }

                        string weeklySku = string.Empty;
                        if (root.TryGetProperty("weeklyFreeSku", out JsonElement weeklyElement) && weeklyElement.ValueKind == JsonValueKind.String)
                        {
                            weeklySku = weeklyElement.GetString()?.Trim() ?? string.Empty;
                            if (!string.IsNullOrWhiteSpace(weeklySku))
                            {
                                // The weekly SKU also goes into the free set, so a check against
                                // RemoteFreeSkus covers it without reading WeeklyFreeSku.
                                skus.Add(weeklySku);
                            }
                        }

                        // Worked case: old set {"abc"}, new {"ABC"}, same flags: SetEquals with
                        // the ignore-case comparer is true, so changed stays false and the UI is
                        // not refreshed.
                        bool changed = !RemoteFreeSkus.SetEquals(skus)
                            || IsProGlobalRemote != proGlobal
                            || !string.Equals(WeeklyFreeSku, weeklySku, StringComparison.OrdinalIgnoreCase);

                        // Values are assigned even when unchanged; only the UI push depends on
                        // changed.
                        RemoteFreeSkus = skus;
                        WeeklyFreeSku = weeklySku;
                        IsProGlobalRemote = proGlobal;

                        if (changed)
                        {
                            Console.WriteLine($"[LicenseManager] Remote unlocks updated from Cloudflare: {skus.Count} skus, ProGlobal={proGlobal}");
                            try
                            {
                                // Invoke marshals to the UI thread and blocks until SendStateToWeb
                                // returns; any error there is swallowed so it can't fail the
                                // fetch.
                                Application.Current?.Dispatcher.Invoke(() => MainWindow.Instance?.SendStateToWeb());
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Runs after any response that parses, even when "success" is false. Not PRO:
                    // look for an approved Pix purchase. Locally PRO, not from the store and not
                    // granted globally: look for a revocation.
                    if (!IsPro)
                    {
                        await CheckPendingPixEntitlementAsync();
                    }
                    else if ((State?.IsPro ?? false) && State.OrderId != MicrosoftStoreOrderId && !IsProGlobalRemote)
                    {
                        await CheckRevokedPixEntitlementAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LicenseManager] Remote unlocks check info: " + ex.Message);
            }
        }

        public async Task<bool> CheckPendingPixEntitlementAsync()
        {
            try
            {
                // Without a device id the backend can't be asked, so the check reports false
                // without a request.
                string deviceId = FirebaseTelemetryManager.Instance.DeviceId;
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    return false;
                }

                string url = BackendBaseUrl + "/payments/pix/check-device?deviceId=" + Uri.EscapeDataString(deviceId);
                using (JsonDocument doc = JsonDocument.Parse(await _httpClient.GetStringAsync(url)))
                {
                    JsonElement root = doc.RootElement;
                    // All three must hold: success true, isApproved true, and a token present; a
                    // non-boolean value in either flag throws into the catch.
                    if (root.TryGetProperty("success", out JsonElement success) && success.GetBoolean()
                        && root.TryGetProperty("isApproved", out JsonElement approved) && approved.GetBoolean()
                        && root.TryGetProperty("entitlementToken", out JsonElement tokenElement))
                    {
                        string token = tokenElement.GetString();
                        // The token has to pass the local HMAC check too; an approved response
                        // with a bad token leaves the state unchanged and returns false.
                        if (!string.IsNullOrWhiteSpace(token) && ValidateAndApplyEntitlement(token))
                        {
                            Console.WriteLine("[LicenseManager] Auto-reconciled Pix PRO entitlement for hardware " + deviceId + "!");
                            NotifyLicenseStatus(true);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LicenseManager] Pix auto-reconciliation check: " + ex.Message);
            }
            return false;
        }

        public async Task<bool> CheckRevokedPixEntitlementAsync()
        {
            try
            {
                string deviceId = FirebaseTelemetryManager.Instance.DeviceId;
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    return false;
                }

                string url = BackendBaseUrl + "/payments/pix/check-device?deviceId=" + Uri.EscapeDataString(deviceId);
                using (JsonDocument doc = JsonDocument.Parse(await _httpClient.GetStringAsync(url)))
                {
                    JsonElement root = doc.RootElement;
                    // Revocation needs success true, isRevoked true and isApproved false together;
                    // a revoked but still approved record does not downgrade.
                    if (root.TryGetProperty("success", out JsonElement success) && success.GetBoolean()
                        && root.TryGetProperty("isRevoked", out JsonElement revoked) && revoked.GetBoolean()
                        && root.TryGetProperty("isApproved", out JsonElement approved) && !approved.GetBoolean())
                    {
                        Console.WriteLine("[LicenseManager] Pix PRO license revoked for hardware " + deviceId + ". Reverting PRO status.");
                        // The token is cleared as well as the flags, so the next LoadState finds
                        // no token to check and the state stays FREE.
                        if (State != null)
                        {
                            State.IsPro = false;
                            State.HasSentinel = false;
                            State.EntitlementToken = null;
                            SaveState();
                        }
                        NotifyLicenseStatus(false);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LicenseManager] CheckRevokedPixEntitlementAsync info: " + ex.Message);
            }
            return false;
        }

        public async Task<(bool, string, string)> RequestPixOtpAsync(string email)
        {
            // Only a minimal check for an '@'; the backend does the real validation. The tuple is
            // (ok, message, masked e-mail), and the masked e-mail is null on every failure.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            {
                return (false, "Por favor, informe um e-mail válido.", null);
            }

            try
            {
                string url = BackendBaseUrl + "/payments/pix/request-otp";
                var content = new StringContent(JsonSerializer.Serialize(new { email = email.Trim() }), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _apiHttpClient.PostAsync(url, content);
                // The body is parsed whatever the HTTP status, so backend error JSON reaches the
                // user; a body that is not JSON ends in the generic connection message.
                using (JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
                {
                    JsonElement root = doc.RootElement;
                    bool ok = root.TryGetProperty("success", out JsonElement success) && success.GetBoolean();
                    string message = root.TryGetProperty("message", out JsonElement messageElement) ? messageElement.GetString() ?? "" : "";
                    string maskedEmail = root.TryGetProperty("maskedEmail", out JsonElement maskedElement) ? maskedElement.GetString() : null;

                    // The backend's "error" text is shown when present; otherwise a fixed
                    // Portuguese fallback is returned.
                    if (!ok)
                    {
                        string error = root.TryGetProperty("error", out JsonElement errorElement)
                            ? errorElement.GetString() ?? "Erro ao solicitar código."
                            : "Erro ao solicitar código.";
                        return (false, error, null);
                    }
                    return (true, message, maskedEmail);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LicenseManager] RequestPixOtpAsync error: " + ex.Message);
                return (false, "Falha na comunicação com o servidor. Verifique sua conexão à internet.", null);
            }
        }

        public async Task<(bool, string)> VerifyPixOtpAsync(string email, string code)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
            {
                return (false, "E-mail e código de verificação são obrigatórios.");
            }

            try
            {
                // The device id may be null here; it is still sent, and the serializer writes it
                // as JSON null.
                string deviceId = FirebaseTelemetryManager.Instance.DeviceId;
                string url = BackendBaseUrl + "/payments/pix/verify-otp";
                var content = new StringContent(JsonSerializer.Serialize(new { email = email.Trim(), code = code.Trim(), deviceId }), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _apiHttpClient.PostAsync(url, content);
                using (JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
                {
                    JsonElement root = doc.RootElement;
                    // A missing or false "success" is treated as a wrong or expired code, with the
                    // backend's error text when it gives one.
                    if (!(root.TryGetProperty("success", out JsonElement success) && success.GetBoolean()))
                    {
                        string error = root.TryGetProperty("error", out JsonElement errorElement)
                            ? errorElement.GetString() ?? "Código inválido ou expirado."
                            : "Código inválido ou expirado.";
                        return (false, error);
                    }

                    // Success alone is not enough: the PRO state is applied only when the returned
                    // token passes ValidateAndApplyEntitlement.
                    if (root.TryGetProperty("entitlementToken", out JsonElement tokenElement))
                    {
                        string token = tokenElement.GetString();
                        if (!string.IsNullOrWhiteSpace(token) && ValidateAndApplyEntitlement(token))
                        {
                            NotifyLicenseStatus(true);
                            string message = root.TryGetProperty("message", out JsonElement messageElement)
                                ? messageElement.GetString() ?? "Licença PRO restaurada com sucesso!"
                                : "Licença PRO restaurada com sucesso!";
                            return (true, message);
                        }
                    }
                    // Reached when success is true but the token is missing, blank or fails its
                    // signature or status check.
                    return (false, "Falha ao validar o token de licença recebido.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LicenseManager] VerifyPixOtpAsync error: " + ex.Message);
                return (false, "Falha na comunicação com o servidor. Verifique sua conexão à internet.");
            }
        }

        private void NotifyLicenseStatus(bool isPro)
        {
            // Synchronous dispatch to the UI thread; with no Application, as in a non-UI host,
            // nothing is notified but the state change already saved remains.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (isPro)
                    {
                        MainWindow.Instance?.ShowPurchaseCelebrationToast("dranedex_pro");
                    }

                    // The socket manager is resolved from the app's service provider on each call;
                    // if it isn't registered, the broadcast is skipped.
                    var socketManager = ((App)Application.Current).ServiceProvider?.GetService(typeof(RawWebSocketManager)) as RawWebSocketManager;
                    if (socketManager != null)
                    {
                        // Not awaited, so broadcast failures don't reach the catch here. PRO sends
                        // the full feature list; FREE sends an empty array.
                        socketManager.BroadcastAsync(new
                        {
                            type = "license_status",
                            status = isPro ? "PRO" : "FREE",
                            isPro = isPro,
                            features = isPro
                                ? new string[] { "ALL", "sensor_panel_themes", "ascii_themes", "sentinel" }
                                : Array.Empty<string>()
                        });
                    }
                    MainWindow.Instance?.SendStateToWeb();
                }
                catch
                {
                }
            });
        }

        private void LoadState()
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // The encrypted .dat file is preferred; the plain .json file is read only when no
                // .dat file exists.
                if (File.Exists(_filePathDat))
                {
                    byte[] decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_filePathDat), s_entropy, DataProtectionScope.CurrentUser);
                    string json = Encoding.UTF8.GetString(decrypted);
                    State = JsonSerializer.Deserialize<LicenseState>(json, options) ?? new LicenseState();
                }
                else if (File.Exists(_filePathJson))
                {
                    string json = File.ReadAllText(_filePathJson);
                    State = JsonSerializer.Deserialize<LicenseState>(json, options) ?? new LicenseState();
                    // Moves the plain-text state into encrypted form: SaveState writes the .dat
                    // file and deletes the .json file, so this branch runs at most once after a
                    // successful save.
                    SaveState();
                }
                else
                {
                    State = new LicenseState();
                }

                // A PRO state whose token fails its signature check is downgraded and saved.
                // VerifyCachedEntitlement checks only the signature, not the payload's status.
                if (State != null && State.IsPro && !string.IsNullOrWhiteSpace(State.EntitlementToken) && !VerifyCachedEntitlement())
                {
                    Console.WriteLine("[LicenseManager] Warning: Cached entitlement signature is invalid! Reverting PRO status.");
                    State.IsPro = false;
                    State.HasSentinel = false;
                    SaveState();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LicenseManager] Error loading encrypted state: {ex.Message}");
                // An unreadable or undecryptable file gives a fresh default state in memory; it is
                // not saved, so the bad file stays until the next SaveState overwrites it.
                State = new LicenseState();
            }
        }

        public void UpdateFromMobile(string payloadJson)
        {
            try
            {
                // The payload replaces the whole State, so fields it leaves out take
                // LicenseState's defaults rather than keeping their old values.
                var parsed = JsonSerializer.Deserialize<LicenseState>(payloadJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (parsed != null)
                {
                    State = parsed;
                    // A PRO payload without a token gets one signed here, with its order id or
                    // "MOBILE_SYNC", so the next LoadState check passes.
                    if (State.IsPro && string.IsNullOrWhiteSpace(State.EntitlementToken))
                    {
                        State.EntitlementToken = CreateSignedEntitlement(State.OrderId ?? "MOBILE_SYNC", "PRO");
                    }
                    SaveState();
                    Console.WriteLine($"[LicenseManager] License state updated securely: PRO={State.IsPro}, Sentinel={State.HasSentinel}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LicenseManager] Error updating from mobile: {ex.Message}");
            }
        }

        public static string CreateSignedEntitlement(string orderId, string status = "PRO")
        {
            // The signature covers this exact JSON text; checking decodes the base64 part and
            // re-hashes those same bytes, so the payload must never be re-serialized between
            // signing and checking.
            string payload = JsonSerializer.Serialize(new { status, orderId, timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            string encodedPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
            // Example token shape: base64 of
            // {"status":"PRO","orderId":"X","timestamp":1700000000}, a dot, then 64 lowercase hex
            // characters.
            string signature = ComputeSignature(payload);
            return encodedPayload + "." + signature;
        }

        private static string ComputeSignature(string payload)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(EntitlementSecret)))
            {
                // The 32-byte HMAC-SHA256 hash becomes "AB-CD-..." from BitConverter; removing
                // dashes and lowering gives 64 lowercase hex characters.
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "").ToLowerInvariant();
            }
        }

        public void ApplyMicrosoftStorePurchase(string orderId = "MSSTORE_PURCHASE")
        {
            // State must already be loaded; the constructor always sets it, so a null here only
            // follows outside changes.
            State.IsPro = true;
            State.HasSentinel = true;
            State.OrderId = orderId;
            // The store path signs its own token locally, so the cached state passes
            // VerifyCachedEntitlement on the next start.
            State.EntitlementToken = CreateSignedEntitlement(orderId, "PRO");
            SaveState();
            Console.WriteLine("[LicenseManager] Microsoft Store PRO entitlement validated and encrypted: Order=" + orderId);
        }

        public bool ValidateAndApplyEntitlement(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            try
            {
                // Standard base64 never contains '.', so a valid token splits into exactly two
                // parts; any other count is rejected.
                string[] parts = token.Split('.');
                if (parts.Length != 2)
                {
                    return false;
                }

                // Invalid base64 or bad UTF-8 throws into the catch and returns false without
                // touching State.
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                // Compared without case, so an uppercase hex signature also matches.
                if (string.Equals(ComputeSignature(payload), parts[1], StringComparison.OrdinalIgnoreCase))
                {
                    using (JsonDocument doc = JsonDocument.Parse(payload))
                    {
                        // A correctly signed token with any status other than "PRO" returns false
                        // and changes nothing.
                        if (doc.RootElement.TryGetProperty("status", out JsonElement status) && status.GetString() == "PRO")
                        {
                            State.IsPro = true;
                            State.HasSentinel = true;
                            State.EntitlementToken = token;
                            // When the payload has no orderId, the previous OrderId is kept.
                            if (doc.RootElement.TryGetProperty("orderId", out JsonElement orderId))
                            {
                                State.OrderId = orderId.GetString();
                            }
                            SaveState();
                            Console.WriteLine("[LicenseManager] Validated and activated PRO entitlement! Order: " + State.OrderId);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LicenseManager] Error validating entitlement token: " + ex.Message);
            }
            return false;
        }

        public bool VerifyCachedEntitlement()
        {
            // Throws if State is null; the caller in LoadState checks State first, and State is
            // otherwise always set.
            if (string.IsNullOrWhiteSpace(State.EntitlementToken))
            {
                return false;
            }

            try
            {
                string[] parts = State.EntitlementToken.Split('.');
                if (parts.Length != 2)
                {
                    return false;
                }

                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                // Any parse or decode failure lands in the catch and counts as an invalid
                // signature, not an error.
                return string.Equals(ComputeSignature(payload), parts[1], StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public void SaveState()
        {
            try
            {
                string json = JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = false });
                // CurrentUser scope ties the file to this Windows account, so copying it to
                // another user or machine makes Unprotect in LoadState fail.
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), s_entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_filePathDat, encrypted);
                // The legacy plain file is removed only after the encrypted write succeeds; if
                // deletion fails, LoadState still prefers the .dat file.
                if (File.Exists(_filePathJson))
                {
                    try
                    {
                        File.Delete(_filePathJson);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LicenseManager] Error saving encrypted state: {ex.Message}");
            }
        }
    }
}

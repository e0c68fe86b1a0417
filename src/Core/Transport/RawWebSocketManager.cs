/*
 * Accepts WebSocket clients, gives each a fresh GUID and registers it in concurrent dictionaries
 * for its socket, IP, device info, unlocked items and send lock, then loops receiving messages
 * until the client closes or the request aborts. Text messages are parsed as JSON and dispatched
 * on their "type" field: identify updates the device record and triggers an ordered burst of state
 * messages, while other types update battery, purchases, prices, themes, aliases or sentinel
 * settings. Every outgoing message goes through SafeSendAsync, so each connection has at most one
 * send in flight. A connection is unregistered when its receive loop ends, when
 * DisconnectDeviceAsync is called, or when a broadcast to it fails. The session length and
 * engagement are reported to RateUsService when the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using BrinoRio.Core.Services;
using BrinoRio.Services;

namespace BrinoRio.Core.Transport;

public class RawWebSocketManager
{
    /// <summary>
    /// Used by BroadcastAsync and some identify follow-ups so that property names are sent in
    /// camelCase; identify_response and license_status are serialized with default options, and
    /// their anonymous property names are already lower camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Static, so it is shared by every manager instance. SYNC_PRICES messages fill it, keyed by
    /// product name. This class only adds or overwrites entries and never removes them.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _productPrices = new();
    
    public System.Collections.Generic.Dictionary<string, string> GetProductPrices()
    {
        // Returns a snapshot copy, so callers can enumerate it while other connections keep
        // writing prices.
        return new System.Collections.Generic.Dictionary<string, string>(_productPrices);
    }
    /// <summary>
    /// Optional. When it is null, the Fps check below reads 0, hasEngaged stays false, and every
    /// session is reported as not valid.
    /// </summary>
    private readonly GuiStateService? _guiState;
    /// <summary>
    /// One SemaphoreSlim(1,1) per connection id. It is added on connect, recreated on demand by
    /// SafeSendAsync, and disposed when the receive loop ends or a broadcast drops the connection.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sendLocks = new();

    public RawWebSocketManager(GuiStateService? guiState = null)
    {
        _guiState = guiState;
    }

    /// <summary>
    /// The connection id is the key shared by all of these dictionaries. Registration and each
    /// removal path touch them one after another, not atomically.
    /// </summary>
    private ConcurrentDictionary<string, WebSocket> _sockets = new();
    private ConcurrentDictionary<string, string> _clientIps = new();
    private ConcurrentDictionary<string, ConnectedDeviceInfo> _connectedDevices = new();

    // Tracks unlocked products/themes per connectionId so we can build a
    // per-client license payload instead of always sending the UI PC's state.
    private ConcurrentDictionary<string, List<string>> _clientUnlockedItems = new();

    /// <summary>
    /// Returns true if the connected device is a real mobile/wireless client
    /// (iOS or Android), false if it is a local web dashboard or PC browser.
    /// </summary>
    public static bool IsMobileDevice(ConnectedDeviceInfo? dev)
    {
        // Anything that is not excluded by the checks below counts as mobile. A fresh connection
        // has ConnectionType "usb" or "wifi" and no name, so it counts as mobile until its
        // identify message says otherwise.
        if (dev == null) return false;
        // Web Wallpaper clients connect via WebSocket and send a mobile User-Agent
        // (iPhone/Android/Mobile) even when running on a desktop PC.
        // Force-exclude them regardless of their User-Agent string.
        if (string.Equals(dev.AndroidVersion, "Web HUD", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(dev.AndroidVersion, "Web Wallpaper", StringComparison.OrdinalIgnoreCase))
            return false;
        // Client-reported or reclassified types "web" and "loopback" mark a non-mobile client. For
        // example, a device identified as "web" returns false here even if it is named "Pixel 7".
        if (string.Equals(dev.ConnectionType, "web", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(dev.ConnectionType, "loopback", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrEmpty(dev.DeviceName))
        {
            var name = dev.DeviceName.ToLowerInvariant();
            // Matches on the lower-cased name. For example, "Chrome Browser" becomes "chrome
            // browser", which contains "browser", so the method returns false.
            if (name.Contains("browser") || name.Contains("wallpaper") || name.Contains("dranedex desk"))
                return false;
        }
        return true;
    }

    public ConnectedDeviceInfo? GetConnectedDeviceInfo()
    {
        // Picks the device with the newest LastUpdateMs, mobile or not. Identify and battery
        // messages refresh that timestamp.
        if (_connectedDevices.IsEmpty) return null;
        return _connectedDevices.Values
            .OrderByDescending(d => d.LastUpdateMs)
            .FirstOrDefault();
    }

    public ConnectedDeviceInfo? GetConnectedMobileDeviceInfo()
    {
        if (_connectedDevices.IsEmpty) return null;
        // Same ordering as above, but limited to clients that IsMobileDevice accepts. Returns null
        // when only browser or web clients are connected.
        return _connectedDevices.Values
            .Where(IsMobileDevice)
            .OrderByDescending(d => d.LastUpdateMs)
            .FirstOrDefault();
    }

    public bool HasActiveBrowserClient()
    {
        if (_connectedDevices.IsEmpty) return false;
        // True as soon as one registered device fails the IsMobileDevice test.
        return _connectedDevices.Values.Any(c => !IsMobileDevice(c));
    }

    public async Task DisconnectDeviceAsync(string? connectionId = null)
    {
        try
        {
            // A null or empty id closes and unregisters every connection. Any other id affects
            // only that connection.
            if (string.IsNullOrEmpty(connectionId))
            {
                // Disconnect ALL
                foreach (var pair in _sockets.ToArray())
                {
                    try
                    {
                        // Only open sockets get a close frame. Errors while closing are ignored so
                        // that the removals below still run.
                        if (pair.Value.State == WebSocketState.Open)
                        {
                            await pair.Value.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disconnected by desktop user", CancellationToken.None);
                        }
                    }
                    catch { }
                    // The send lock is not removed on this path. The receive loop's finally
                    // removes and disposes it when that loop ends, and repeating the other
                    // removals there is harmless because TryRemove ignores missing keys.
                    _sockets.TryRemove(pair.Key, out _);
                    _clientIps.TryRemove(pair.Key, out _);
                    _connectedDevices.TryRemove(pair.Key, out _);
                    _clientUnlockedItems.TryRemove(pair.Key, out _);
                }
            }
            else
            {
                // Disconnect specific ID
                if (_sockets.TryGetValue(connectionId, out var socket))
                {
                    try
                    {
                        if (socket.State == WebSocketState.Open)
                        {
                            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disconnected by desktop user", CancellationToken.None);
                        }
                    }
                    catch { }
                    // The IP, device and unlocked-item entries below are removed even when no
                    // socket is registered under this id.
                    _sockets.TryRemove(connectionId, out _);
                }
                _clientIps.TryRemove(connectionId, out _);
                _connectedDevices.TryRemove(connectionId, out _);
                _clientUnlockedItems.TryRemove(connectionId, out _);
            }
        }
        catch (Exception ex)
        {
            // Any unexpected failure is logged and not rethrown, so callers never see an exception
            // from this method.
            Console.WriteLine($"[WebSocketManager] Erro ao desconectar dispositivo: {ex.Message}");
        }
    }

    /// <summary>
    /// Collects every product/theme unlocked by all currently-connected clients.
    /// </summary>
    public List<string> GetAllUnlockedItems()
    {
        // The HashSet merges duplicates. For example, two clients that both hold ["ALL"] yield a
        // single "ALL".
        var set = new HashSet<string>();
        // Each list is locked because PURCHASE_CELEBRATION adds to the stored list under the same
        // lock. Identify and SYNC_PURCHASES replace the list with a new one instead of changing
        // it.
        foreach (var items in _clientUnlockedItems.Values)
            lock (items)
                foreach (var item in items)
                    set.Add(item);
        return set.ToList();
    }

    /// <summary>
    /// Counts sockets. The two counts below scan the device records again on every read.
    /// </summary>
    public int ConnectedClients => _sockets.Count;
    public int ConnectedMobileClients => _connectedDevices.Values.Count(IsMobileDevice);
    public int ConnectedBrowserClients => _connectedDevices.Values.Count(d => !IsMobileDevice(d));
    /// <summary>
    /// Returns a copy of the IPs, which have had the IPv4-mapped prefix removed at connect time.
    /// </summary>
    public List<string> GetConnectedIps() => _clientIps.Values.ToList();

    // Callback for when a mobile client sends back confirmed settings
    public static event Action<string>? OnMobileSettingsReceived;

    /// <summary>
    /// Raised with a whole raw text frame that starts with "Remote_", or with the "action" value of
    /// a remote_command message, which may be null.
    /// </summary>
    public static event Action<string>? OnRemoteCommandReceived;

    /// <summary>
    /// Sends a buffer to a socket safely using a dedicated per-connection semaphore (maxCount = 1),
    /// guaranteeing only one outstanding send operation is active at any time.
    /// Applies a 1-second cancellation timeout to both the semaphore wait and the send.
    /// </summary>
    public async Task SafeSendAsync(string connectionId, WebSocket socket, ArraySegment<byte> buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken cancellationToken)
    {
        // Returns quietly when the socket is null or not open. Nothing is queued for later.
        if (socket == null || socket.State != WebSocketState.Open)
            return;

        // GetOrAdd makes a lock when none is registered for this id, for example after it was
        // removed.
        var sem = _sendLocks.GetOrAdd(connectionId, _ => new SemaphoreSlim(1, 1));
        // The linked source cancels when the caller's token fires or after one second. One budget
        // covers both the wait and the send, so a call gives up after about one second in total.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(1.0));

        bool acquired = false;
        try
        {
            // WaitAsync returns false when its own one-second timeout passes, and throws
            // OperationCanceledException when the token fires first. Either way the send is
            // skipped and an exception reaches the caller.
            acquired = await sem.WaitAsync(TimeSpan.FromSeconds(1.0), cts.Token).ConfigureAwait(false);
            if (!acquired)
            {
                // Turning the timeout into an exception makes callers such as BroadcastAsync treat
                // a stuck connection as a failed one.
                throw new TimeoutException("WebSocket send semaphore acquisition timed out for " + connectionId);
            }
            // The state is checked again because the socket may have closed while this call waited
            // for the lock.
            if (socket.State == WebSocketState.Open)
            {
                await socket.SendAsync(buffer, type, endOfMessage, cts.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            // Releases only a lock that was actually taken. Releasing after a failed wait would
            // push the count past its maximum of 1, and SemaphoreSlim would throw.
            if (acquired)
            {
                sem.Release();
            }
        }
    }

    public async Task HandleWebSocketAsync(HttpContext context)
    {
        // Requests that are not WebSocket requests get 400. An accepted socket is disposed once
        // the receive loop returns.
        if (context.WebSockets.IsWebSocketRequest)
        {
            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            await StartAcceptingConnectionsAsync(context, webSocket);
        }
        else
        {
            context.Response.StatusCode = 400;
        }
    }

    public async Task StartAcceptingConnectionsAsync(HttpContext context, WebSocket webSocket)
    {
        // A new GUID per connection, so the same device reconnecting gets a separate set of
        // entries.
        var connectionId = Guid.NewGuid().ToString();
        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "Unknown";
        if (ip.StartsWith("::ffff:")) ip = ip.Substring(7);

        _sockets.TryAdd(connectionId, webSocket);
        _clientIps.TryAdd(connectionId, ip);
        _sendLocks.TryAdd(connectionId, new SemaphoreSlim(1, 1));

        bool isUsb = ip == "127.0.0.1" || ip == "::1" || 
                     ip.StartsWith("192.168.42.") || // Android USB Tethering default gateway/subnet
                     ip.StartsWith("192.168.137."); // Windows ICS subnet
        
        // This single object is updated in place by the identify handler, so readers of
        // _connectedDevices see the changes.
        var devInfo = new ConnectedDeviceInfo 
        { 
            ClientIp = ip,
            ConnectedAt = DateTime.Now.ToString("HH:mm:ss"),
            LastUpdateMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ConnectionType = isUsb ? "usb" : "wifi"
        };
        _connectedDevices[connectionId] = devInfo;
        Console.WriteLine($"[WebSocket] Connected: {ip} (ID: {connectionId})");

        // The start time and engagement flag feed the session report in the finally block.
        long sessionStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool hasEngaged = false;

        try
        {
            // Receives into a 16 KB buffer.
            var buffer = new byte[16 * 1024];
            // A message longer than the buffer arrives in several frames; they are gathered here.
            using var message = new MemoryStream();
            while (true)
            {
                // RequestAborted cancels a pending receive when the HTTP connection drops. The
                // resulting exception ends the loop through the catch below.
                var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), context.RequestAborted);
                
                // On a close frame, the server sends its own close if the handshake is not yet
                // finished, echoing the client's status, and then leaves the loop.
                if (result.CloseStatus.HasValue)
                {
                    if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived)
                    {
                        await webSocket.CloseAsync(result.CloseStatus.Value, result.CloseStatusDescription ?? "Closing", CancellationToken.None);
                    }
                    break;
                }

                // Frames are appended until EndOfMessage. For example, a 40 KB message arrives as
                // 16, 16 and 8 KB reads and is handled once, as a single array.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                byte[] received = message.ToArray();
                // Resets the stream for the next message. Binary messages are assembled too, but
                // only text is handled below.
                message.SetLength(0);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var rawMsg = Encoding.UTF8.GetString(received);
                    
                    // Plain "Remote_" commands are raised before JSON parsing. Parsing such text
                    // then fails, and the catch at the end of this block ignores the error.
                    if (rawMsg.StartsWith("Remote_"))
                    {
                        OnRemoteCommandReceived?.Invoke(rawMsg);
                    }

                    try
                    {
                        // Any parse or handler error inside this try is swallowed by the empty
                        // catch below, so one bad message never ends the connection.
                        using var doc = JsonDocument.Parse(rawMsg);
                        if (doc.RootElement.TryGetProperty("type", out var typeProp))
                        {
                            var msgType = typeProp.GetString();
                            if (msgType == "identify")
                            {
                                if (doc.RootElement.TryGetProperty("deviceName", out var devNameProp))
                                {
                                    var rawDeviceName = devNameProp.GetString();
                                    if (!string.IsNullOrEmpty(rawDeviceName))
                                    {
                                        // Sets a name resolved without waiting first. The
                                        // background task may replace it later with an
                                        // asynchronously resolved name, but only if the name
                                        // differs and the connection is still registered.
                                        var deviceName = DeviceModelResolverService.ResolveDeviceName(rawDeviceName);
                                        devInfo.DeviceName = deviceName;
                                        Console.WriteLine($"[WebSocket] Identified {connectionId} as {deviceName} (raw: {rawDeviceName})");
                                        _ = Task.Run(async () => {
                                            try {
                                                var resolved = await DeviceModelResolverService.ResolveDeviceNameAsync(rawDeviceName);
                                                if (!string.IsNullOrWhiteSpace(resolved) && resolved != devInfo.DeviceName && _connectedDevices.TryGetValue(connectionId, out var d)) {
                                                    d.DeviceName = resolved;
                                                    _connectedDevices[connectionId] = d;
                                                }
                                            } catch {}
                                        });
                                    }
                                }
                                
                                // Empty or missing values leave the current fields as they are.
                                // The same holds for connectionType below.
                                if (doc.RootElement.TryGetProperty("androidVersion", out var sysProp))
                                {
                                    var sys = sysProp.GetString();
                                    if (!string.IsNullOrEmpty(sys))
                                    {
                                        devInfo.AndroidVersion = sys;
                                    }
                                }
                                
                                if (doc.RootElement.TryGetProperty("connectionType", out var connProp))
                                {
                                    var conn = connProp.GetString();
                                    if (!string.IsNullOrEmpty(conn))
                                    {
                                        devInfo.ConnectionType = conn;
                                    }
                                }

                                // Stability Fix: Only override connection type if we are sure it's NOT a browser.
                                // If the client already reported "web", don't touch it.
                                if (!isUsb)
                                {
                                    // Check if it's actually a browser by looking at what they reported OR the IsMobileDevice check
                                    bool deviceIsMobile = IsMobileDevice(devInfo);
                                    // The client's own report can only push the connection towards
                                    // "web". It cannot claim "usb" from an address outside the USB
                                    // ranges.
                                    bool clientSaysWeb = string.Equals(devInfo.ConnectionType, "web", StringComparison.OrdinalIgnoreCase);
                                    
                                    if (clientSaysWeb || !deviceIsMobile)
                                    {
                                        devInfo.ConnectionType = "web";
                                    }
                                    else
                                    {
                                        devInfo.ConnectionType = "wifi";
                                    }
                                }
                                else
                                {
                                    bool deviceIsMobile = IsMobileDevice(devInfo);
                                    if (!deviceIsMobile)
                                    {
                                        devInfo.ConnectionType = "web";
                                    }
                                    else
                                    {
                                        devInfo.ConnectionType = "usb";
                                    }
                                }
                                
                                if (doc.RootElement.TryGetProperty("batteryLevel", out var battProp))
                                {
                                    // TryGetInt32 rejects non-integer values such as 85.5 or the
                                    // string "85", and the previous level is kept.
                                    if (battProp.TryGetInt32(out int level))
                                        devInfo.BatteryLevel = level;
                                }
                                
                                if (doc.RootElement.TryGetProperty("isCharging", out var chargingProp))
                                {
                                    // Only JSON true or the exact lower-case string "true" count
                                    // as charging. Any other present value, including "True", sets
                                    // false.
                                    devInfo.IsCharging = chargingProp.ValueKind == JsonValueKind.True || 
                                                         (chargingProp.ValueKind == JsonValueKind.String && chargingProp.GetString() == "true");
                                }
                                
                                // Refreshing the timestamp makes this device the one that
                                // GetConnectedDeviceInfo picks.
                                devInfo.LastUpdateMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // Re-assignment is usually thread-safe for classes in ConcurrentDictionary
                                _connectedDevices[connectionId] = devInfo;
                                
                                // Store unlocked items per-connection
                                if (doc.RootElement.TryGetProperty("proUnlocked", out var proProp))
                                {
                                    // Present and true stores ["ALL"]. Present with any other
                                    // value stores an empty list. Either way, the entries stored
                                    // earlier by SYNC_PURCHASES for this connection are discarded.
                                    bool isPro = proProp.ValueKind == JsonValueKind.True || 
                                                 (proProp.ValueKind == JsonValueKind.String && proProp.GetString() == "true");
                                    var items = new List<string>();
                                    if (isPro) items.Add("ALL");
                                    _clientUnlockedItems[connectionId] = items;
                                }
                                
                                // The responses are sent in order: identify_response,
                                // license_status, sentinel settings, the claimed achievement,
                                // owned themes, then the active custom theme. A failure in any
                                // send skips the rest without notice.
                                try
                                {
                                    // Uses the configured language, or the detected system
                                    // language when no config is available.
                                    var lang = MainWindow.Instance?.config?.Language ?? MainWindow.DetectSystemLanguage();
                                    var localizedServerName = MainWindow.GetLocalizedServerName(lang);

                                    // The Pro status in the response comes from the desktop
                                    // license, not from the proUnlocked value the client just
                                    // sent.
                                    bool isProUser = LicenseManager.Instance.IsPro;
                                    string themeId = MainWindow.Instance?.config?.ActiveTheme ?? "theme_classic";
                                    string webTheme = MainWindow.Instance?.config?.ActiveWebTheme ?? "web_cyber_clean";
                                    string webPalette = MainWindow.Instance?.config?.ActiveWebPalette ?? "default";
                                    string respMsg = JsonSerializer.Serialize(new {
                                        type = "identify_response",
                                        version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.1.48.0",
                                        serverName = localizedServerName,
                                        status = "OK", 
                                        isPro = isProUser,
                                        licenseName = isProUser ? "PRO" : "FREE",
                                        activeTheme = themeId,
                                        activeWebTheme = webTheme,
                                        activeWebPalette = webPalette,
                                        language = lang
                                    });
                                    var respBytes = Encoding.UTF8.GetBytes(respMsg);
                                    // Each send is awaited one after another. A timeout from
                                    // SafeSendAsync throws, lands in the catch after this block,
                                    // and cancels the remaining messages.
                                    await SafeSendAsync(connectionId, webSocket, new ArraySegment<byte>(respBytes), WebSocketMessageType.Text, true, CancellationToken.None);
                                    
                                    // Send explicit license payload for native mobile clients AFTER identify_response
                                    if (isProUser)
                                    {
                                        // Sent only to Pro users, and the unlocked product list is
                                        // fixed rather than taken from this connection's stored
                                        // items.
                                        var license = JsonSerializer.Serialize(new {
                                            type = "license_status",
                                            status = "PRO",
                                            isPro = true,
                                            unlockedProducts = new[] { "ALL", "sensor_panel_themes", "ascii_themes", "sentinel" }
                                        });
                                        await SafeSendAsync(connectionId, webSocket, new ArraySegment<byte>(Encoding.UTF8.GetBytes(license)), WebSocketMessageType.Text, true, CancellationToken.None);
                                    }
                                    
                                    // Also push current sentinel settings right away so the mobile config UI populates correctly
                                    var mainWindow = MainWindow.Instance;
                                    if (mainWindow != null && mainWindow.config != null)
                                    {
                                        // Uses JsonOptions, so the SentinelSettings property names
                                        // are sent in camelCase, matching the sentinel broadcasts.
                                        var sentinelSync = JsonSerializer.Serialize(new {
                                            type = "sentinelSettingsSync",
                                            payload = mainWindow.config.SentinelSettings
                                        }, JsonOptions);
                                        await SafeSendAsync(connectionId, webSocket, new ArraySegment<byte>(Encoding.UTF8.GetBytes(sentinelSync)), WebSocketMessageType.Text, true, CancellationToken.None);
                                    }
                                    // Also send the achievement unlock status if it was claimed
                                    if (RateUsService.Instance.IsAchievementClaimed && !string.IsNullOrEmpty(RateUsService.Instance.AchievementClaimedSku))
                                    {
                                        var achMsg = JsonSerializer.Serialize(new { type = "ACHIEVEMENT_THEME_UNLOCKED", productId = RateUsService.Instance.AchievementClaimedSku }, JsonOptions);
                                        await SafeSendAsync(connectionId, webSocket, new ArraySegment<byte>(Encoding.UTF8.GetBytes(achMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                                    }
                                    
                                    // Push standard database purchased themes if any
                                    var ownedThemes = LicenseManager.Instance.State?.UnlockedThemes;
                                    if (ownedThemes != null)
                                    {
                                        foreach (var id in ownedThemes)
                                        {
                                            // Skips blank ids and the achievement SKU that was
                                            // already sent above, so no theme is announced twice.
                                            if (string.IsNullOrWhiteSpace(id) || id == RateUsService.Instance.AchievementClaimedSku) continue;
                                            var themeMsg = JsonSerializer.Serialize(new { type = "ACHIEVEMENT_THEME_UNLOCKED", productId = id }, JsonOptions);
                                            await SafeSendAsync(connectionId, webSocket, new ArraySegment<byte>(Encoding.UTF8.GetBytes(themeMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                                        }
                                    }

                                    // Push active custom theme JSON immediately after identify
                                    var activeCustomJson = mainWindow?.config?.ActiveCustomThemeJson;
                                    if (!string.IsNullOrEmpty(activeCustomJson))
                                    {
                                        try
                                        {
                                            // Sends the stored custom theme as a JSON object
                                            // rather than a string. Invalid stored JSON is skipped
                                            // by the inner catch so that the outer sequence is not
                                            // aborted.
                                            using var themeDoc = JsonDocument.Parse(activeCustomJson);
                                            var activeThemeMsg = JsonSerializer.Serialize(new { 
                                                type = "ACTIVE_USER_THEME", 
                                                theme = themeDoc.RootElement 
                                            }, JsonOptions);
                                            await SafeSendAsync(connectionId, webSocket, new ArraySegment<byte>(Encoding.UTF8.GetBytes(activeThemeMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                                        }
                                        catch { }
                                    }
                                }
                                catch {}
                            }
                            else if (msgType == "batteryUpdate")
                            {
                                // Applies only to registered connections and uses the same parsing
                                // rules as identify. Unknown connections are ignored.
                                if (_connectedDevices.TryGetValue(connectionId, out var d))
                                {
                                    if (doc.RootElement.TryGetProperty("batteryLevel", out var battProp))
                                    {
                                        if (battProp.TryGetInt32(out int level))
                                            d.BatteryLevel = level;
                                    }
                                    if (doc.RootElement.TryGetProperty("isCharging", out var chargingProp))
                                    {
                                        d.IsCharging = chargingProp.ValueKind == JsonValueKind.True || 
                                                       (chargingProp.ValueKind == JsonValueKind.String && chargingProp.GetString() == "true");
                                    }
                                    d.LastUpdateMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                    _connectedDevices[connectionId] = d;
                                }
                            }
                            else if (msgType == "syncSensorSettings")
                            {
                                // Forwards the whole raw message text to subscribers without
                                // reading its fields.
                                OnMobileSettingsReceived?.Invoke(rawMsg);
                            }
                            else if (msgType == "SYNC_PURCHASES")
                            {
                                // For example, a payload of {isPro:false, hasSentinel:true,
                                // unlockedThemes:["theme_a",5]} yields
                                // ["theme_sentinel","theme_a"]. Non-string entries are skipped,
                                // and the new list replaces this connection's previous one.
                                if (doc.RootElement.TryGetProperty("payload", out var payload))
                                {
                                    var unlocked = new List<string>();
                                    if (payload.TryGetProperty("isPro", out var proProp))
                                    {
                                        if (proProp.ValueKind == JsonValueKind.True || (proProp.ValueKind == JsonValueKind.String && proProp.GetString() == "true"))
                                            unlocked.Add("ALL");
                                    }
                                    if (payload.TryGetProperty("hasSentinel", out var sentProp))
                                    {
                                        if (sentProp.ValueKind == JsonValueKind.True || (sentProp.ValueKind == JsonValueKind.String && sentProp.GetString() == "true"))
                                            unlocked.Add("theme_sentinel");
                                    }
                                    if (payload.TryGetProperty("unlockedThemes", out var themes) && themes.ValueKind == JsonValueKind.Array)
                                    {
                                        foreach (var t in themes.EnumerateArray())
                                        {
                                            if (t.ValueKind == JsonValueKind.String)
                                                unlocked.Add(t.GetString()!);
                                        }
                                    }
                                    _clientUnlockedItems[connectionId] = unlocked;
                                    try {
                                        // The raw payload also goes to the license manager. Its
                                        // failures are logged through the deduplicating logger
                                        // under a fixed key and do not stop the UI refresh.
                                        LicenseManager.Instance.UpdateFromMobile(payload.GetRawText());
                                    } catch (Exception ex) {
                                        BrinoRio.Core.Diagnostics.TelemetryLogger.LogDeduplicatedWarning("ws_license_sync", ex.Message, 30);
                                    }
                                    // Invoke runs the state push on the UI thread synchronously,
                                    // so this connection's receive loop waits until it finishes.
                                    try { MainWindow.Instance?.Dispatcher.Invoke(() => MainWindow.Instance?.SendStateToWeb()); } catch { }
                                }
                            }
                            else if (msgType == "SYNC_PRICES")
                            {
                                try
                                {
                                    // Merges only non-blank string values. For example,
                                    // {"a":"1.99","b":"","c":3} stores only "a". Products that are
                                    // missing from the payload keep their earlier price.
                                    if (doc.RootElement.TryGetProperty("payload", out var pricesPayload) && pricesPayload.ValueKind == JsonValueKind.Object)
                                    {
                                        foreach (var prop in pricesPayload.EnumerateObject())
                                        {
                                            if (prop.Value.ValueKind == JsonValueKind.String)
                                            {
                                                var price = prop.Value.GetString();
                                                if (!string.IsNullOrWhiteSpace(price))
                                                {
                                                    _productPrices[prop.Name] = price!;
                                                }
                                            }
                                        }
                                        MainWindow.Instance?.Dispatcher.Invoke(() => MainWindow.Instance?.SendStateToWeb());
                                    }
                                }
                                catch { }
                            }
                            else if (msgType == "PURCHASE_CELEBRATION")
                            {
                                try
                                {
                                    var prodId = "";
                                    // A missing productId leaves an empty id. A non-string
                                    // productId makes GetString throw, which the catch below logs.
                                    if (doc.RootElement.TryGetProperty("productId", out var pidProp))
                                    {
                                        prodId = pidProp.GetString() ?? "";
                                    }

                                    // GetOrAdd guarantees a list to lock. The lock pairs with the
                                    // one in GetAllUnlockedItems.
                                    var items = _clientUnlockedItems.GetOrAdd(connectionId, _ => new List<string>());
                                    lock (items)
                                    {
                                        // Each known product is recorded and saved once per
                                        // connection. Ids starting with "theme_" are added only to
                                        // this connection's list and are not saved to the license
                                        // state here.
                                        if (prodId == "dranedex_pro" && !items.Contains("ALL"))
                                        {
                                            items.Add("ALL");
                                            LicenseManager.Instance.State.IsPro = true;
                                            LicenseManager.Instance.SaveState();
                                        }
                                        else if (prodId == "dranedex_sentinel" && !items.Contains("theme_sentinel"))
                                        {
                                            items.Add("theme_sentinel");
                                            LicenseManager.Instance.State.HasSentinel = true;
                                            LicenseManager.Instance.SaveState();
                                        }
                                        else if (prodId.StartsWith("theme_") && !items.Contains(prodId))
                                        {
                                            items.Add(prodId);
                                        }
                                    }

                                    // The toast and state push run on the UI thread even when
                                    // nothing new was added, for example on a repeat celebration
                                    // or an empty id.
                                    var mainWin = MainWindow.Instance;
                                    if (mainWin != null)
                                    {
                                        mainWin.Dispatcher.Invoke(() =>
                                        {
                                            mainWin.ShowPurchaseCelebrationToast(prodId);
                                            mainWin.SendStateToWeb();
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"[WebSocket] Error handling PURCHASE_CELEBRATION: {ex.Message}");
                                }
                            }
                            else if (msgType == "remote_command")
                            {
                                if (doc.RootElement.TryGetProperty("action", out var actionProp))
                                {
                                    // Passes only the action value to subscribers. A missing
                                    // action skips the event, and a null value is passed on as
                                    // null.
                                    OnRemoteCommandReceived?.Invoke(actionProp.GetString());
                                }
                            }
                            else if (msgType == "ACTIVE_USER_THEME")
                            {
                                if (doc.RootElement.TryGetProperty("theme", out var themeProp))
                                {
                                    // The raw text is copied before the dispatcher call because
                                    // the JsonDocument is disposed once this message is handled.
                                    var rawThemeJson = themeProp.GetRawText();
                                    var mainWin = MainWindow.Instance;
                                    if (mainWin != null)
                                    {
                                        mainWin.Dispatcher.Invoke(() =>
                                        {
                                            mainWin.SetActiveCustomTheme(rawThemeJson);
                                        });
                                    }
                                    // Rebroadcasts to every client, including the sender, without
                                    // waiting. themeProp belongs to the document but is still
                                    // valid, because BroadcastAsync serializes before its first
                                    // await.
                                    _ = BroadcastAsync(new { type = "ACTIVE_USER_THEME", theme = themeProp });
                                }
                            }
                            else if (msgType == "update_alias")
                            {
                                if (doc.RootElement.TryGetProperty("rawName", out var rawNameProp) && doc.RootElement.TryGetProperty("alias", out var aliasProp))
                                {
                                    // Both fields must be present. Their values, which may be
                                    // null, go to the alias manager unchanged.
                                    Core.Services.GameAliasManager.Instance.SetAlias(rawNameProp.GetString(), aliasProp.GetString());
                                }
                            }
                            else if (msgType == "sentinelSettingsUpdate")
                            {
                                bool hasSentinel = false;
                                // Only connections whose stored items include "ALL" or
                                // "theme_sentinel" may change sentinel settings. Any other sender
                                // is ignored without notice.
                                if (_clientUnlockedItems.TryGetValue(connectionId, out var items))
                                {
                                    if (items.Contains("ALL") || items.Contains("theme_sentinel"))
                                        hasSentinel = true;
                                }

                                if (hasSentinel)
                                {
                                    if (doc.RootElement.TryGetProperty("settings", out var settingsProp))
                                    {
                                        // Reads the settings without regard to case. Malformed
                                        // settings throw here, and the outer catch drops the
                                        // message.
                                        var newSettings = JsonSerializer.Deserialize<SentinelConfig>(settingsProp.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                                        if (newSettings != null)
                                        {
                                            var mainWindow = MainWindow.Instance;
                                            if (mainWindow != null && mainWindow.config != null)
                                            {
                                                // Validation bounds
                                                if (newSettings.CpuTempMax < 30 || newSettings.CpuTempMax > 115) newSettings.CpuTempMax = mainWindow.config.SentinelSettings.CpuTempMax;
                                                // Bounds are inclusive, and each field is checked on
                                                // its own. For example, CpuTempMax 120 falls back to
                                                // the current value, while 90 is accepted along with
                                                // the other fields.
                                                if (newSettings.GpuTempMax < 30 || newSettings.GpuTempMax > 115) newSettings.GpuTempMax = mainWindow.config.SentinelSettings.GpuTempMax;
                                                if (newSettings.FpsLowMin < 1 || newSettings.FpsLowMin > 300) newSettings.FpsLowMin = mainWindow.config.SentinelSettings.FpsLowMin;
                                                if (newSettings.GpuHotspotMax < 30 || newSettings.GpuHotspotMax > 130) newSettings.GpuHotspotMax = mainWindow.config.SentinelSettings.GpuHotspotMax;
                                                if (newSettings.VramUsageMax < 10 || newSettings.VramUsageMax > 100) newSettings.VramUsageMax = mainWindow.config.SentinelSettings.VramUsageMax;
                                                if (newSettings.RamUsageMax < 10 || newSettings.RamUsageMax > 100) newSettings.RamUsageMax = mainWindow.config.SentinelSettings.RamUsageMax;
                                                if (newSettings.FrameTimeMax < 1 || newSettings.FrameTimeMax > 100) newSettings.FrameTimeMax = mainWindow.config.SentinelSettings.FrameTimeMax;
                                                if (newSettings.CpuPowerMax < 10 || newSettings.CpuPowerMax > 500) newSettings.CpuPowerMax = mainWindow.config.SentinelSettings.CpuPowerMax;
                                                if (newSettings.GpuPowerMax < 10 || newSettings.GpuPowerMax > 600) newSettings.GpuPowerMax = mainWindow.config.SentinelSettings.GpuPowerMax;
                                                 // The whole settings object is replaced and saved,
                                                 // then broadcast to every client, including the
                                                 // sender, using camelCase names.
                                                 mainWindow.config.SentinelSettings = newSettings;
                                                 mainWindow.SaveConfig();
                                                 
                                                 // Broadcast to ALL clients so other devices get updated
                                                 _ = BroadcastAsync(new {
                                                     type = "sentinelSettingsSync",
                                                     payload = newSettings
                                                 });
                                                 
                                                 // Subscribers get the same content serialized
                                                 // without JsonOptions, so its property names are not
                                                 // converted to camelCase as in the broadcast.
                                                 OnMobileSettingsReceived?.Invoke(JsonSerializer.Serialize(new {
                                                     type = "sentinelSettingsSync",
                                                     payload = newSettings
                                                 }));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                    
                // Checked only after a complete message or a skipped one, because the continue
                // above bypasses it for partial frames. A session counts as engaged once a message
                // arrives while the GUI reports a frame rate above zero.
                if (!hasEngaged)
                {
                    if ((_guiState?.Fps ?? 0) > 0)
                    {
                        hasEngaged = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Receive failures and aborted requests end the session here. The finally block then
            // unregisters the connection.
            Console.WriteLine($"[WebSocket] Connection error: {ex.Message}");
        }
        finally
        {
            _sockets.TryRemove(connectionId, out _);
            _clientIps.TryRemove(connectionId, out _);
            _connectedDevices.TryRemove(connectionId, out _);
            _clientUnlockedItems.TryRemove(connectionId, out _);
            // Disposing the lock ends this connection's send lock. The other entries are removed
            // with TryRemove, so removal paths that already ran are harmless.
            if (_sendLocks.TryRemove(connectionId, out var sem))
            {
                try { sem.Dispose(); } catch { }
            }
            Console.WriteLine($"[WebSocket] Disconnected: {ip} (ID: {connectionId})");
            
            long sessionEndTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long durationMs = sessionEndTime - sessionStartTime;
            // For example, an engaged session of 45 000 ms is not valid, while one of 61 000 ms is
            // valid.
            bool validSession = hasEngaged && durationMs > 60000;
            RateUsService.Instance.OnSessionCompleted(validSession, durationMs, false, false);
        }
    }

    public async Task BroadcastAsync(object data)
    {
        // Serialized once with camelCase options, and the same buffer is sent to every socket.
        var json = JsonSerializer.Serialize(data, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        var buffer = new ArraySegment<byte>(bytes, 0, bytes.Length);

        // Clients are served one after another, so each stuck client can delay the rest by about
        // one second. A ConcurrentDictionary allows the removals done inside this loop.
        foreach (var pair in _sockets)
        {
            var connectionId = pair.Key;
            var socket = pair.Value;
            if (socket.State == WebSocketState.Open)
            {
                try
                {
                    await SafeSendAsync(connectionId, socket, buffer, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch
                {
                    // Any send failure, including the one-second timeout, closes the socket with
                    // ProtocolError and unregisters it completely, send lock included.
                    try { await socket.CloseAsync(WebSocketCloseStatus.ProtocolError, "Send failed", CancellationToken.None); } catch { }
                    _sockets.TryRemove(connectionId, out _);
                    _clientIps.TryRemove(connectionId, out _);
                    _connectedDevices.TryRemove(connectionId, out _);
                    _clientUnlockedItems.TryRemove(connectionId, out _);
                    if (_sendLocks.TryRemove(connectionId, out var sem))
                    {
                        try { sem.Dispose(); } catch { }
                    }
                }
            }
            else
            {
                // Sockets that are not open are removed in the same way, so a broadcast also
                // prunes closed connections.
                _sockets.TryRemove(connectionId, out _);
                _clientIps.TryRemove(connectionId, out _);
                _connectedDevices.TryRemove(connectionId, out _);
                _clientUnlockedItems.TryRemove(connectionId, out _);
                if (_sendLocks.TryRemove(connectionId, out var sem))
                {
                    try { sem.Dispose(); } catch { }
                }
            }
        }
    }
}

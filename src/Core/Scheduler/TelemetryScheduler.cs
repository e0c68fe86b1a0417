/*
 * Runs as a hosted background loop that ticks every 50 ms and calls `TelemetryAggregator` on three
 * tiers: fast, medium and slow. One `HardwareData` instance is filled in by those tiers and
 * reused. After any tier has collected, the loop works out a monitor state and attaches game
 * artwork. It then pushes the snapshot to WebSocket clients, the overlay, the wallpaper pause
 * switch and `GuiStateService`. It also sends one-shot analytics events, and startup sensor-health
 * reports that wait on elapsed time. A pending "FPS fix" is loaded from config.json at start; the
 * first frames for that game clear it, both in memory and on disk.
 */
using System.Text.Json;
using BrinoRio.Core.Providers;
using BrinoRio.Core.Transport;
using Microsoft.Extensions.Hosting;

using BrinoRio.Core.Bootstrap;
using BrinoRio.Core.Diagnostics;
using BrinoRio.Core.Models;
using BrinoRio.Services;

namespace BrinoRio.Core.Scheduler;

public class TelemetryScheduler : BackgroundService
{
    private readonly TelemetryAggregator _aggregator;
    private readonly RawWebSocketManager _wsManager;

    private readonly GuiStateService _guiState;
    private readonly AppConfig _appConfig;
    private readonly SystemDiagnostics _sysDiag;

    /// <summary>
    /// Stays null unless config.json holds a string `PendingFixGameName`; while it is non-null,
    /// each collecting tick checks whether FPS has come back.
    /// </summary>
    private string _pendingFixGameName = null;
    private long _pendingFixStartTimeMs = 0;
    private bool _hasSentDeviceConnected = false;
    private bool _hasSentFpsActive = false;
    /// <summary>
    /// Takes the values 0 (not elevated), 2 (elevated) or 3 (elevated, with the PresentMon provider
    /// registered and FPS above zero). Starting at 0 means the first elevated tick counts as a
    /// change.
    /// </summary>
    private int _currentMonitorState = 0;
    private bool _hasFiredFirstMonitoring = false;

    private string _lastGameName = string.Empty;
    /// <summary>
    /// Starts as "NONE", so broadcasts carry a defined artwork state before any game is seen.
    /// </summary>
    private Core.Models.GameArtwork _currentGameArtwork = new Core.Models.GameArtwork { State = "NONE" };
    private Core.Services.DraneDexGameArt _gameArtService = new Core.Services.DraneDexGameArt();
    /// <summary>
    /// Set when the scheduler is constructed; every later "elapsed since start" value is measured
    /// from this moment.
    /// </summary>
    private long _serverStartTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private bool _hasCheckedStartupSensorHealth = false;
    private bool _hasReportedInitialStandardState = false;

    private readonly IServiceProvider _serviceProvider;

    public TelemetryScheduler(
        TelemetryAggregator aggregator,
        RawWebSocketManager wsManager,
        GuiStateService guiState,
        AppConfig appConfig,
        SystemDiagnostics sysDiag,
        IServiceProvider serviceProvider)
    {
        _aggregator = aggregator;
        _wsManager = wsManager;
        _guiState = guiState;
        _appConfig = appConfig;
        _sysDiag = sysDiag;
        _serviceProvider = serviceProvider;
    }

    private async Task FetchArtworkBackgroundAsync(string gameName)
    {
        var art = await _gameArtService.GetArtworkAsync(gameName);
        // The main loop may have moved to another game while the fetch was running. The result is
        // only stored if the game name is still the same, so a late reply for an old game is
        // dropped.
        if (_lastGameName == gameName)
        {
            _currentGameArtwork = art;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Any error here (a missing folder, unreadable file or bad JSON) is swallowed, which
        // simply leaves no pending fix.
        try
        {
            var configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrinoRio",
                "config.json"
            );
            if (File.Exists(configPath))
            {
                var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                if (doc.RootElement.TryGetProperty("PendingFixGameName", out var pendingName) && pendingName.ValueKind == JsonValueKind.String)
                {
                    _pendingFixGameName = pendingName.GetString();
                }
                if (doc.RootElement.TryGetProperty("PendingFixStartTimeMs", out var pendingStart) && pendingStart.ValueKind == JsonValueKind.Number)
                {
                    _pendingFixStartTimeMs = pendingStart.GetInt64();
                }
            }
        }
        catch { }

        // A single instance is kept for the life of the loop. Values from a slower tier persist
        // between its runs and go out with every faster broadcast.
        var data = new HardwareData();

        // Inicializa propriedades baseadas em boot/configuração
        data.StartupMode = _appConfig.CurrentMode.ToString().ToLower();
        data.IsAdmin = _sysDiag.IsAdmin;
        data.FirewallOk = _sysDiag.FirewallOk;

        // These are thresholds on counters that grow by 50 per loop pass, not wall-clock timers.
        // Time spent collecting and broadcasting makes each real period longer. Example: the
        // counters start at 0, so the fast tier first runs on the third pass (counter 0, then 50,
        // then 100).
        int fastInterval = 100;    // 100ms
        int mediumInterval = 300;   // 300ms
        int slowInterval = 2000;    // 2000ms
        
        // The counters only advance at the bottom of a pass that reaches it. A pass skipped while
        // the user has stopped the server freezes them.
        int tickFast = 0;
        int tickMedium = 0;
        int tickSlow = 0;
        
        TimeSpan loopDelay = TimeSpan.FromMilliseconds(50);

        while (!stoppingToken.IsCancellationRequested)
        {
            // When the token is cancelled, the delay below throws and ends the method, because it
            // sits outside the try block.
            if (!_guiState.IsRunning)
            {
                // Servidor parado pelo usuário via tray: aguarda e pula coleta/broadcast.
                await Task.Delay(loopDelay, stoppingToken);
                continue;
            }

            try
            {
                bool dataCollectedThisTick = false;

                // If a collector throws before its counter is reset, the counter keeps growing.
                // That tier then runs again on the next pass.
                if (tickFast >= fastInterval)
                {
                    await _aggregator.CollectFastAsync(data);
                    tickFast = 0;
                    dataCollectedThisTick = true;
                }

                if (tickMedium >= mediumInterval)
                {
                    await _aggregator.CollectMediumAsync(data);
                    tickMedium = 0;
                    dataCollectedThisTick = true;
                    
                    // Uses 0 when no GPU was found, so the max-temperature tracker still gets a
                    // value.
                    double gpuTemp = data.Gpus != null && data.Gpus.Count > 0 ? data.Gpus[0].Temperature : 0;
                    BrinoRio.Core.Analytics.FirebaseTelemetryManager.Instance.UpdateMaxTemperatures(data.Cpu.Temp, gpuTemp);
                }

                if (tickSlow >= slowInterval)
                {
                    await _aggregator.CollectSlowAsync(data);
                    
                    // Atualiza diagnostico ao vivo
                    data.IsAdmin = _sysDiag.IsAdmin;
                    data.FirewallOk = _sysDiag.FirewallOk;
                    data.PortAvailable = _sysDiag.PortAvailable;
                    data.PresentMonExists = _sysDiag.PresentMonExists;
                    
                    tickSlow = 0;
                    dataCollectedThisTick = true;

                    // Report initial state of standard user if stuck on elevation setup for 4s
                    if (!_hasReportedInitialStandardState && !_sysDiag.IsAdmin)
                    {
                        var elapsedSinceStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _serverStartTimeMs;
                        // This check only runs on slow ticks. The report therefore goes out on the
                        // first slow tick after 4 s have passed, and the flag limits it to one
                        // report per run.
                        if (elapsedSinceStartMs > 4000)
                        {
                            _hasReportedInitialStandardState = true;
                            _ = BrinoRio.Core.Analytics.FirebaseTelemetryManager.Instance.ReportSensorHealthAsync(
                                false, false, true, true,
                                "PAWNIO_NOT_ELEVATED",
                                "Servidor executando como usuário padrão (ativação pendente).",
                                "Modo Padrão"
                            );
                        }
                    }

                    // Check if PawnIO has been initialized and loaded in the kernel
                    if (!_hasCheckedStartupSensorHealth)
                    {
                        var elapsedSinceStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _serverStartTimeMs;
                        if (elapsedSinceStartMs > 8000)
                        {
                            // The flag is set before either branch is tried. The startup check
                            // therefore happens once per run even if neither report applies.
                            _hasCheckedStartupSensorHealth = true;
                            var rebootResolved = MainWindow.Instance?.config?.RebootPendingCpuTemp == true;
                            
                            if (rebootResolved && data.Cpu.Temp > 0)
                            {
                                _ = BrinoRio.Core.Analytics.FirebaseTelemetryManager.Instance.ReportSensorHealthAsync(
                                    true, true, (data.Gpus != null && data.Gpus.Count > 0 && data.Gpus[0].Temperature > 0), true,
                                    "REBOOT_RESOLVED",
                                    "Reinicialização do Windows executada com sucesso e leitura de temperatura da CPU restabelecida.",
                                    "Pós-Reboot"
                                );
                                // Reported once: the flag goes until the next install leaves a reboot pending.
                                MainWindow.Instance.config.RebootPendingCpuTemp = false;
                                MainWindow.Instance.SaveConfig();
                            }
                            else if (PawnIoInstaller.IsRebootRequired(false) && data.Cpu.Temp <= 0)
                            {
                                _ = BrinoRio.Core.Analytics.FirebaseTelemetryManager.Instance.ReportSensorHealthAsync(
                                    false, false, (data.Gpus != null && data.Gpus.Count > 0 && data.Gpus[0].Temperature > 0), true,
                                    "PAWNIO_REBOOT_REQUIRED",
                                    "Driver PawnIO instalado, aguardando reinicialização do Windows para ativação no kernel.",
                                    "Startup Inicial"
                                );
                            }
                        }
                    }
                }

                if (dataCollectedThisTick)
                {
                    // Recomputed on every collecting tick, so a state of 3 is dropped as soon as
                    // FPS reads 0 again.
                    int monitorState = 0;
                    if (_sysDiag.IsAdmin)
                    {
                        monitorState = 2;
                        // Se for elevado E estiver capturando dados válidos do jogo
                        if (_serviceProvider.GetService(typeof(BrinoRio.Core.Providers.PresentMonProvider)) is BrinoRio.Core.Providers.PresentMonProvider && data.Fps > 0)
                        {
                            monitorState = 3;
                        }
                    }

                    // Events fire only on transitions, not on every tick.
                    if (monitorState != _currentMonitorState)
                    {
                        _ = BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("monitor_state_changed", new { coletando_avancados = _currentMonitorState, coletando_dados_completos = monitorState });
                        
                        // Track onboarding duration when it transitions into monitor_advanced (2)
                        if (monitorState == 2 && _currentMonitorState < 2)
                        {
                            long elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _serverStartTimeMs;
                            _ = BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("onboarding_duration_ms", new { elapsed_ms = elapsedMs });
                            
                            // Verifica se a temperatura da CPU e PawnIO obtiveram êxito no arranque inicial
                            _ = Task.Run(async () => 
                            {
                                // The closure holds the shared `data` object, which the main loop
                                // keeps mutating. This first read is a single snapshot, and later
                                // polls ask the sensor provider directly.
                                float cTemp = data.Cpu.Temp;
                                // Aguarda até 3 segundos para que os sensores de temperatura térmicas respondam (evita falsos positivos)
                                for (int i = 0; i < 6; i++)
                                {
                                    // Polls up to six times, 500 ms apart. Example: if the
                                    // temperature is 0 at first and the provider reports 45 on the
                                    // third poll, then `cTemp` is 45 and the code becomes ALL_OK.
                                    // If it is still 0 after six polls, `IsRebootRequired` chooses
                                    // between the two failure codes.
                                    if (cTemp > 0) break;
                                    await Task.Delay(500);
                                    var sensorProvider = BrinoRio.Core.Providers.HardwareSensorProvider.Instance;
                                    if (sensorProvider != null && sensorProvider.CpuTemp > 0)
                                    {
                                        cTemp = sensorProvider.CpuTemp;
                                        break;
                                    }
                                }

                                bool rebootRequired = BrinoRio.Core.Bootstrap.PawnIoInstaller.IsRebootRequired(cTemp > 0);
                                string healthCode = cTemp > 0 ? "ALL_OK" : (rebootRequired ? "PAWNIO_REBOOT_REQUIRED" : "PAWNIO_DRIVER_FAILED");
                                string readableMsg = cTemp > 0 ? "Servidor em modo avançado com leitura ativa de FPS e Sensores." : (rebootRequired ? "Driver PawnIO instalado, aguardando reinicialização do Windows." : "Servidor elevado, aguardando resposta do sensor térmico da CPU.");

                                await BrinoRio.Core.Analytics.FirebaseTelemetryManager.Instance.ReportSensorHealthAsync(
                                    true, cTemp > 0, (data.Gpus != null && data.Gpus.Count > 0 && data.Gpus[0].Temperature > 0), true,
                                    healthCode, readableMsg, "Modo Avançado Ativo");
                            });
                        }
                        else if (monitorState == 3 && !_hasFiredFirstMonitoring)
                        {
                            // Set before the event is sent, so `first_monitoring_started` goes out
                            // at most once per run.
                            _hasFiredFirstMonitoring = true;
                            _ = BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("first_monitoring_started");
                        }
                        
                        _currentMonitorState = monitorState;
                    }
                    
                    data.MonitorState = _currentMonitorState;
                    _guiState.MonitorState = data.MonitorState;

                    // A null game name differs from the initial empty string and so counts as a
                    // change; it then falls into the "NONE" branch.
                    if (data.GameName != _lastGameName)
                    {
                        _lastGameName = data.GameName;
                        if (!string.IsNullOrEmpty(_lastGameName))
                        {
                            // "LOADING" is broadcast right away. The background fetch replaces it
                            // later, provided the game has not changed by then.
                            _currentGameArtwork = new GameArtwork { State = "LOADING" };
                            _ = FetchArtworkBackgroundAsync(_lastGameName);
                        }
                        else
                        {
                            _currentGameArtwork = new GameArtwork { State = "NONE" };
                        }
                    }
                    data.Artwork = _currentGameArtwork;

                    // Falls back to "pt" when the main window or its config is not available.
                    data.Language = MainWindow.Instance?.config?.Language ?? "pt";

                    await _wsManager.BroadcastAsync(data);
                    OverlayManager.Instance.UpdateTelemetry(data);
                    
                    // The wallpaper is paused whenever frames are being counted.
                    bool gameActive = data.Fps > 0 || (_currentMonitorState == 3);
                    WallpaperManager.Instance.SetPaused(gameActive);
                    
                    _guiState.CpuLoad = data.Cpu.Load;
                    _guiState.CpuTemp = data.Cpu.Temp;
                    _guiState.GpuLoad = (data.Gpus != null && data.Gpus.Count > 0) ? data.Gpus[0].Load : 0;
                    _guiState.RamPercent = data.Ram.Percent;
                    _guiState.Fps = data.Fps;
                    _guiState.GameName = data.GameName ?? string.Empty;
                    _guiState.RawGameName = data.RawGameName ?? string.Empty;

                    // Check for FPS restore
                    if (_pendingFixGameName != null && data.Fps > 0)
                    {
                        // An empty game name also counts as a match, so FPS without an identified
                        // game still ends the pending fix.
                        if (data.GameName == _pendingFixGameName || string.IsNullOrEmpty(data.GameName)) {
                            // Whole seconds via integer division; for example, 95,400 ms elapsed
                            // gives 95.
                            long elapsedSeconds = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _pendingFixStartTimeMs) / 1000;
                            _ = BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("fps_restored_after_fix", new { elapsed_seconds = elapsedSeconds });
                            // Cleared in memory before the file is touched, so the event fires
                            // once even if the disk write below fails.
                            _pendingFixGameName = null;
                            _pendingFixStartTimeMs = 0;
                            
                            try {
                                var configPath = Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "BrinoRio",
                                    "config.json"
                                );
                                if (File.Exists(configPath))
                                {
                                    var json = File.ReadAllText(configPath);
                                    // Round-trips every key of the existing file through a generic
                                    // dictionary. Only the two pending-fix keys are overwritten,
                                    // so a restart does not load the fix again.
                                    var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                                    if (dict != null)
                                    {
                                        dict["PendingFixGameName"] = null;
                                        dict["PendingFixStartTimeMs"] = 0;
                                        File.WriteAllText(configPath, JsonSerializer.Serialize(dict));
                                    }
                                }
                            } catch { }
                        }
                    }

                    // First device connection telemetry
                    if (!_hasSentDeviceConnected && _wsManager.ConnectedClients > 0)
                    {
                        // Sent once per run, on the first collecting tick that sees at least one
                        // WebSocket client.
                        _hasSentDeviceConnected = true;
                        _ = BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("device_connected");
                    }

                    // First FPS active telemetry
                    if (!_hasSentFpsActive && data.Fps > 0)
                    {
                        _hasSentFpsActive = true;
                        _ = BrinoRio.Core.Analytics.GlobalAnalytics.SendEventAsync("fps_active");
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged. The loop goes on, and the counters below still
                // advance.
                Console.WriteLine($"Erro no Telemetry Scheduler: {ex.Message}");
            }

            // Each counter grows by the fixed 50 ms step whatever the real time the pass took.
            tickFast += (int)loopDelay.TotalMilliseconds;
            tickMedium += (int)loopDelay.TotalMilliseconds;
            tickSlow += (int)loopDelay.TotalMilliseconds;

            await Task.Delay(loopDelay, stoppingToken);
        }
    }
}

namespace BrinoRio.Core.Analytics;

/// <summary>
/// The device's analytics reports: game processes, sensor health, the active theme. It keeps the
/// highest temperatures seen in this run and sends them with each sensor health report.
/// </summary>
public class FirebaseTelemetryManager
{
    public static FirebaseTelemetryManager Instance { get; } = new FirebaseTelemetryManager();

    private float _maxCpuTemp;
    private double _maxGpuTemp;

    /// <summary>
    /// Made once and kept in device_id.txt under local app data, so it stays the same across runs.
    /// </summary>
    public string DeviceId { get; }

    private FirebaseTelemetryManager()
    {
        DeviceId = LoadOrCreateDeviceId();
    }

    private static string LoadOrCreateDeviceId()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio");
        string path = Path.Combine(dir, "device_id.txt");
        try
        {
            if (File.Exists(path))
            {
                string stored = File.ReadAllText(path).Trim();
                if (stored.Length > 0) return stored;
            }
        }
        catch { }

        string id = Guid.NewGuid().ToString();
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, id);
        }
        catch { }
        return id;
    }

    public void ReportGameProcess(string gameName, string alias, string windowTitle, uint pid)
    {
        _ = GlobalAnalytics.SendEventAsync("game_process_detected", new { game_name = gameName, alias, window_title = windowTitle, pid });
    }

    public void UpdateMaxTemperatures(float cpuTemp, double gpuTemp)
    {
        if (cpuTemp > _maxCpuTemp) _maxCpuTemp = cpuTemp;
        if (gpuTemp > _maxGpuTemp) _maxGpuTemp = gpuTemp;
    }

    public Task ReportSensorHealthAsync(bool isAdmin, bool cpuTempOk, bool gpuTempOk, bool fpsOk, string statusCode, string message, string origin, string? details = null)
    {
        return GlobalAnalytics.SendEventAsync("sensor_health", new
        {
            is_admin = isAdmin,
            cpu_temp_ok = cpuTempOk,
            gpu_temp_ok = gpuTempOk,
            fps_ok = fpsOk,
            status_code = statusCode,
            message,
            origin,
            details,
            max_cpu_temp = _maxCpuTemp,
            max_gpu_temp = _maxGpuTemp
        });
    }

    public void ReportActiveTheme(string themeId, string? variant, int count)
    {
        _ = GlobalAnalytics.SendEventAsync("active_theme", new { theme_id = themeId, variant, count });
    }
}

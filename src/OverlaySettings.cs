namespace BrinoRio;

/// <summary>
/// The in-game overlay as the panel sets it. X and Y are percentages of the screen; Metrics holds
/// overlay sensor keys (fps, gpu_temp, cpu_load...), and null Metrics or Color leave the sensor
/// styles as they are.
/// </summary>
public class OverlaySettings
{
    public bool IsEnabled { get; set; } = true;
    public bool ShowFps { get; set; } = true;
    public List<string>? Metrics { get; set; } = null;
    public double X { get; set; } = 1.0;
    public double Y { get; set; } = 10.0;
    public double Scale { get; set; } = 1.0;
    public string? Color { get; set; } = null;
    public double Opacity { get; set; } = 1.0;
}

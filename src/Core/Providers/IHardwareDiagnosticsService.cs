namespace BrinoRio.Core.Providers;

/// <summary>
/// Receives the checks the main window makes outside the sensors, for the hardware diagnostics.
/// </summary>
public interface IHardwareDiagnosticsService
{
    void SetExternalDiagnostics(bool firewallOk, bool phoneConnected, bool presentMonInstalled);
}

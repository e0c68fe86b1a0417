using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrinoRio;

/// <summary>
/// Bindable state shared with the UI. Most setters raise PropertyChanged even when the value is
/// unchanged; only the two game-name setters skip equal values.
/// </summary>
public class GuiStateService : INotifyPropertyChanged
{
    private float _cpuLoad = 0;
    private float _cpuTemp = 0;
    private float _gpuLoad = 0;
    private float _ramPercent = 0;
    private int _fps = 0;
    private int _monitorState = 0;
    private int _clientCount = 0;
    private string _pairingToken = string.Empty;

    private System.DateTime? _gameStartTime = null;

    public static string GetLocalIpAddress()
    {
        try
        {
            using System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // Connecting a UDP socket sends no packet. It only makes the OS pick the local
            // interface and address for outbound routing.
            socket.Connect("8.8.8.8", 65530);
            if (socket.LocalEndPoint is System.Net.IPEndPoint endPoint) return endPoint.Address.ToString();
        }
        catch
        {
            try
            {
                // Fallback takes the first IPv4 address in the host entry, which may belong to any
                // adapter.
                var addresses = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList;
                var ip = System.Linq.Enumerable.FirstOrDefault(addresses, addr => addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (ip != null) return ip.ToString();
            }
            catch { }
        }
        return "127.0.0.1";
    }

    private string _serverIp = "127.0.0.1";
    private int _serverPort = 8000;
    private bool _isRunning = true;
    private string _gameName = string.Empty;
    private string _rawGameName = string.Empty;
    private string _activeGameTitle = string.Empty;

    public GuiStateService()
    {
        _serverIp = GetLocalIpAddress();
        // The upper bound is exclusive, so codes run from 100000 to 999998 and always have six
        // digits.
        _pairingToken = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 999999).ToString();
    }

    public string PairingToken => _pairingToken;

    public float CpuLoad
    {
        get => _cpuLoad;
        set { _cpuLoad = value; OnPropertyChanged(); }
    }

    public float CpuTemp
    {
        get => _cpuTemp;
        set { _cpuTemp = value; OnPropertyChanged(); }
    }

    public float GpuLoad
    {
        get => _gpuLoad;
        set { _gpuLoad = value; OnPropertyChanged(); }
    }

    public float RamPercent
    {
        get => _ramPercent;
        set { _ramPercent = value; OnPropertyChanged(); }
    }

    public int Fps
    {
        get => _fps;
        set { _fps = value; OnPropertyChanged(); }
    }

    public int MonitorState
    {
        get => _monitorState;
        set { _monitorState = value; OnPropertyChanged(); }
    }

    public int ClientCount
    {
        get => _clientCount;
        set { _clientCount = value; OnPropertyChanged(); }
    }

    public string ServerIp
    {
        get => _serverIp;
        set { _serverIp = value; OnPropertyChanged(); }
    }

    public int ServerPort
    {
        get => _serverPort;
        set { _serverPort = value; OnPropertyChanged(); }
    }

    public bool IsRunning
    {
        get => _isRunning;
        set { _isRunning = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Computed on every read. PropertyChanged for it fires only when a game name changes, so
    /// listeners must re-read it to see it advance.
    /// </summary>
    public int GamePlayTimeSeconds
    {
        get
        {
            if (_gameStartTime.HasValue && !string.IsNullOrEmpty(_activeGameTitle))
            {
                // Clamped to zero in case the system clock is set back after the session started.
                return System.Math.Max(0, (int)(System.DateTime.UtcNow - _gameStartTime.Value).TotalSeconds);
            }
            return 0;
        }
    }

    private void UpdateGameSessionTracking()
    {
        // GameName wins over RawGameName whenever it has non-whitespace text.
        string targetTitle = !string.IsNullOrWhiteSpace(_gameName) ? _gameName : _rawGameName;

        // "Desktop" in any case counts as no game and ends the session.
        bool isValidGame = !string.IsNullOrWhiteSpace(targetTitle) && !targetTitle.Equals("Desktop", System.StringComparison.OrdinalIgnoreCase);

        if (isValidGame)
        {
            // A title that differs only in case keeps the running session. A different title
            // restarts the clock.
            if (!_activeGameTitle.Equals(targetTitle, System.StringComparison.OrdinalIgnoreCase))
            {
                _activeGameTitle = targetTitle;
                _gameStartTime = System.DateTime.UtcNow;
            }
        }
        else
        {
            _activeGameTitle = string.Empty;
            _gameStartTime = null;
        }
    }

    public string GameName
    {
        get => _gameName;
        set
        {
            // Null is stored as empty. The equality check is ordinal and case-sensitive, so a
            // case-only change still rebuilds the session.
            string safeValue = value ?? string.Empty;
            if (_gameName != safeValue)
            {
                _gameName = safeValue;
                // The session is updated before notifying, so listeners read the new play time.
                UpdateGameSessionTracking();
                OnPropertyChanged();
                OnPropertyChanged(nameof(GamePlayTimeSeconds));
            }
        }
    }

    public string RawGameName
    {
        get => _rawGameName;
        set
        {
            string safeValue = value ?? string.Empty;
            if (_rawGameName != safeValue)
            {
                _rawGameName = safeValue;
                UpdateGameSessionTracking();
                OnPropertyChanged();
                OnPropertyChanged(nameof(GamePlayTimeSeconds));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

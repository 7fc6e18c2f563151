namespace TorroVio.Models;

/// <summary>
/// Application settings persisted to disk.
/// </summary>
public class AppSettings
{
    public string? LastUsername { get; set; }
    public string? LastPassword { get; set; }
    public bool RememberUsername { get; set; }
    public bool RememberPassword { get; set; }
    public bool MixedMode { get; set; }
    public bool MixedAutoSwitch { get; set; }
    public int MixedDialIntervalSeconds { get; set; } = AppConfig.DefaultDialIntervalSeconds;
    public bool ClearIECacheOnConnect { get; set; }
    public bool MinimizeOnConnect { get; set; }
    public bool EnableUdpMode { get; set; }
    public bool DisableNetworkOnDisconnect { get; set; }
    public bool AutoReconnect { get; set; }
    public int ReconnectAttempts { get; set; } = AppConfig.DefaultReconnectAttempts;
    public List<string> KillProcesses { get; set; } = [];
    public string? LastSelectedArea { get; set; }
}

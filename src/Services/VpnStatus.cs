/*
 * Three SK5 enable states, numbered 0 to 2.
 */
namespace TorroVio.Services;

/// <summary>SK5 启用状态</summary>
public enum VpnStatus
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2
}

using System.Text.Json.Serialization;

namespace TorroVio.Models;

public class AppUpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("force")]
    public bool Force { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

using System.Text.Json.Serialization;

namespace TorroVio.Models;

public class AdvItem
{
    [JsonPropertyName("img")]
    public string? Image { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

using System.Text.Json.Serialization;

namespace TorroVio.Models;

/// <summary>
/// Raw area/node data from the API (lowercase JSON fields).
/// </summary>
public class Area
{
    [JsonPropertyName("pname")] public string? Pname { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("address")] public string? Address { get; set; }
    [JsonPropertyName("status")] public object? Status { get; set; }
    [JsonPropertyName("hybrid")] public object? Hybrid { get; set; }
    [JsonPropertyName("ping")] public int Ping { get; set; }

    // Fields that may not always be present
    public int NodeId { get; set; }
    public string? Sk5Host { get; set; }
    public int Sk5Port { get; set; }
    public int SupplierId { get; set; }
    public int CollapseGroup { get; set; }
    public int ForcedNodeId { get; set; }
    public bool IsActive => Status?.ToString() is "1" or "true" or "True";
    public bool IsHybrid => Hybrid?.ToString() is "1" or "true" or "True";

    /// <summary>
    /// Region name (大区).
    /// </summary>
    public string RegionName { get; set; } = "";

    /// <summary>
    /// Province code.
    /// </summary>
    public string ProvinceCode { get; set; } = "";

    /// <summary>
    /// City name.
    /// </summary>
    public string CityName { get; set; } = "";

    /// <summary>
    /// Display name: the region name for real nodes, otherwise a relabelled mixed-mode name.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (NodeId > 0 && !string.IsNullOrWhiteSpace(this.RegionName))
            {
                return this.RegionName;
            }

            if (NodeId > 0)
            {
                return Name ?? "";
            }

            // Mixed-mode virtual area: replace '混合'→'随机' & '大宽带'→'自营',
            // then convert trailing digits (1→A, 2→B, ...)
            var name = Name ?? "";
            name = name.Replace("混合", "随机")
                       .Replace("大宽带", "自营")
                       .Replace("大带宽", "自营")
                       .Replace("大宽度", "自营");
            return System.Text.RegularExpressions.Regex.Replace(
                name, @"\d+$", m => int.TryParse(m.Value, out var n) && n is >= 1 and <= 26 ? ((char)('A' + n - 1)).ToString() : m.Value);
        }
    }

    /// <summary>
    /// IP type: 1=有头 (单ip大区).
    /// </summary>
    public int IpType { get; set; } = 1;

    /// <summary>
    /// Node IDs of the collapsed group.
    /// </summary>
    public List<int> CollapseNodeIds { get; set; } = [];

    /// <summary>
    /// Number of collapsed nodes.
    /// </summary>
    public int CollapseCount { get; set; } = 1;
}

/// <summary>
/// Response envelope of the area API.
/// </summary>
public class AreaResponse
{
    [JsonPropertyName("code")] public int Code { get; set; }
    [JsonPropertyName("msg")] public string? Msg { get; set; }
    [JsonPropertyName("data")] public object? Data { get; set; }
}

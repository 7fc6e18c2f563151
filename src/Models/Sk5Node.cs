/*
 * Models for snake_case JSON payloads: each key is fixed by JsonPropertyName, and properties with
 * initializers keep those values when a key is missing. Timing settings and heartbeat results fall
 * back to AppConfig values.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace TorroVio.Models;

public class Sk5Node
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("node_code")]
    public string NodeCode { get; set; } = "";

    [JsonPropertyName("ip_type")]
    public int IpType { get; set; } = 1;

    [JsonPropertyName("supplier_id")]
    public int SupplierId { get; set; }

    [JsonPropertyName("collapse_group")]
    public int CollapseGroup { get; set; }

    [JsonPropertyName("collapse_node_ids")]
    public List<int> CollapseNodeIds { get; set; } = new();

    [JsonPropertyName("collapse_count")]
    public int CollapseCount { get; set; } = 1;

    [JsonPropertyName("region_name")]
    public string RegionName { get; set; } = "";

    [JsonPropertyName("province_code")]
    public string ProvinceCode { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("city_name")]
    public string CityName { get; set; } = "";

    [JsonPropertyName("max_sessions")]
    public int MaxSessions { get; set; }

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("host_mask")]
    public string HostMask { get; set; } = "";

    [JsonPropertyName("bandwidth_limit_kbps")]
    public int BandwidthLimitKbps { get; set; }

    /// <summary>
    /// Kept as raw text and never parsed into a date here. It is null when absent.
    /// </summary>
    [JsonPropertyName("supplier_expire_at")]
    public string? SupplierExpireAt { get; set; }

    /// <summary>
    /// DisplayName wins unless it is null, empty or only whitespace. For example, DisplayName "  "
    /// with RegionName "East" gives "East".
    /// </summary>
    public string NameForList => string.IsNullOrWhiteSpace(DisplayName) ? RegionName : DisplayName;
}

public class EncryptedPacket
{
    [JsonPropertyName("alg")]
    public string Alg { get; set; } = "";

    [JsonPropertyName("encrypted_key")]
    public string EncryptedKey { get; set; } = "";

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = "";

    [JsonPropertyName("tag")]
    public string Tag { get; set; } = "";

    [JsonPropertyName("ciphertext")]
    public string Ciphertext { get; set; } = "";
}

public class Sk5ClientConfig
{
    [JsonPropertyName("heartbeat_interval")]
    public int HeartbeatInterval { get; set; } = AppConfig.Sk5HeartbeatIntervalSeconds;

    [JsonPropertyName("plan_check_interval")]
    public int PlanCheckInterval { get; set; } = AppConfig.Sk5PlanCheckIntervalSeconds;

    [JsonPropertyName("default_dial_interval")]
    public int DefaultDialInterval { get; set; } = AppConfig.DefaultDialIntervalSeconds;
}

public class Sk5HeartbeatResult
{
    /// <summary>
    /// These properties have no JsonPropertyName, so their JSON names follow the serializer's
    /// naming policy.
    /// </summary>
    public int NextHeartbeatAfter { get; set; } = AppConfig.Sk5HeartbeatIntervalSeconds;
    public string? PlanExpireAt { get; set; }
}

public class Sk5PlanInfo
{
    [JsonPropertyName("plan_name")]
    public string PlanName { get; set; } = "";

    /// <summary>
    /// Like SupplierExpireAt, the expiry is held as an unparsed string.
    /// </summary>
    [JsonPropertyName("expire_at")]
    public string ExpireAt { get; set; } = "";

    [JsonPropertyName("device_count")]
    public int DeviceCount { get; set; }
}

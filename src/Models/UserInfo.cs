/*
 * Holds account details deserialized from JSON. Six fields are read through AnyToStringConverter
 * and stored as strings. Each display property takes the first non-null field of a pair and falls
 * back to "-".
 */
using System;
using System.Text.Json.Serialization;

namespace TorroVio.Models;

public class UserInfo
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("home_url")]
    public string? HomeUrl { get; set; }

    [JsonPropertyName("user")]
    public string? User { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("conn_max")]
    [JsonConverter(typeof(AnyToStringConverter))]
    public string? ConnMax { get; set; }

    [JsonPropertyName("connect_num")]
    [JsonConverter(typeof(AnyToStringConverter))]
    public string? ConnectNum { get; set; }

    [JsonPropertyName("end_time")]
    [JsonConverter(typeof(AnyToStringConverter))]
    public string? EndTime { get; set; }

    [JsonPropertyName("expire_time")]
    [JsonConverter(typeof(AnyToStringConverter))]
    public string? ExpireTime { get; set; }

    [JsonPropertyName("tx")]
    [JsonConverter(typeof(AnyToStringConverter))]
    public string? Tx { get; set; }

    [JsonPropertyName("type")]
    [JsonConverter(typeof(AnyToStringConverter))]
    public string? Type { get; set; }

    /// <summary>显示用户名</summary>
    public string DisplayUsername => User ?? Username ?? "-";

    /// <summary>显示连接数</summary>
    public string DisplayConnectNum => ConnMax ?? ConnectNum ?? "-";

    /// <summary>显示到期时间</summary>
    public string DisplayExpireTime
    {
        get
        {
            // EndTime takes precedence over ExpireTime, but ?? only skips null. An empty EndTime
            // is therefore kept and shown as "-" even when ExpireTime is set.
            var time = EndTime ?? ExpireTime;
            if (string.IsNullOrEmpty(time)) return "-";
            // 如果是纯数字时间戳
            if (long.TryParse(time, out var ts))
                return DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime.ToString("yyyy-MM-dd");
            // Numeric text is read as Unix seconds and shown as a local yyyy-MM-dd date, so 86400
            // gives 1970-01-02 at UTC. Any other text, such as a preformatted date, is returned
            // unchanged.
            return time;
        }
    }
}

using System.Text.Json.Serialization;

namespace TorroVio.Models;

public class Sk5CredentialPacket
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("packet")]
    public EncryptedPacket Packet { get; set; } = new();

    [JsonPropertyName("client_config")]
    public Sk5ClientConfig? ClientConfig { get; set; }

    [JsonPropertyName("plan_expire_at")]
    public string? PlanExpireAt { get; set; }
}

public class Sk5CredentialPayload
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";

    [JsonPropertyName("node")]
    public Sk5Node Node { get; set; } = new();

    [JsonPropertyName("client_config")]
    public Sk5ClientConfig? ClientConfig { get; set; }

    [JsonPropertyName("user_plan")]
    public Sk5PlanInfo? UserPlan { get; set; }
}

using System.Text.Json.Serialization;

namespace TorroVio.Models;

public class LoginResponse
{
    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("info")]
    public string? Info { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("data")]
    public UserInfo? Data { get; set; }

    public bool IsSuccess => Status == 200 || Code == 200;

    public string? ErrorMessage => new[] { Message, Msg, Info }.FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
}

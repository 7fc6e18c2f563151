namespace TorroVio.Models;

public class IpInfoItem
{
    public string? Ip { get; set; }
    public string Location { get; set; } = "";
    public string? Error { get; set; }

    public bool Success => string.IsNullOrEmpty(Error);
}

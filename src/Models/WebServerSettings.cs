namespace JaldeNo.Models;

/// <summary>
/// Settings of the local recipe website. It is off until the user enables it.
/// </summary>
public class WebServerSettings
{
    public bool IsEnabled { get; set; }
    public bool AutoStart { get; set; } = true;
    public string FriendlyName { get; set; } = "JaldeNo";
    public int HttpPort { get; set; } = 8080;
    /// <summary>
    /// Empty means the first available network interface.
    /// </summary>
    public string NetworkInterfaceId { get; set; } = string.Empty;
    public bool RequireAuthentication { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
}

using System;

/// <summary>
/// Stand-in for the Wi-Fi security SDK's description of the connected network.
/// </summary>
public class WlanConnectionInfo
{
    public string Ssid { get; set; }

    public Guid InterfaceGuid { get; set; }
}

using System;
using System.Collections.Generic;

/// <summary>
/// Stand-in for the Wi-Fi security SDK's record of one network seen in a scan, with its assessment.
/// </summary>
public class ScannedNetwork
{
    public string Ssid { get; set; }

    public Assessment Assessment { get; set; }

    public List<Explanation> Explanations { get; set; } = new List<Explanation>();

    public Guid InterfaceGuid { get; set; }

    public bool IsConnected { get; set; }
}

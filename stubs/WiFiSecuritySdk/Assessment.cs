/// <summary>
/// Stand-in for the Wi-Fi security SDK's verdict on a network, from harmless to highly suspicious.
/// </summary>
public enum Assessment
{
    Neutral,
    SlightlyAbnormal,
    Abnormal,
    Suspicious,
    HighlySuspicious,
}

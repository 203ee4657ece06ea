namespace WidgetShared.Utilities
{
    /// <summary>
    /// The client app installed beside the service: the Vantage app (consumer or commercial) or Baiying.
    /// </summary>
    public enum ClientType
    {
        Vantage,
        Baiying,
        // The machine fix addin's spelling.
        VANTAGE = Vantage
    }
}

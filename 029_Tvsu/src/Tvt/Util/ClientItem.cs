namespace Tvt.Util
{
    /// <summary>A client of the addin: its client id and its app name.</summary>
    public class ClientItem
    {
        public string ClientId { get; set; }

        public string AppName { get; set; }
    }
}

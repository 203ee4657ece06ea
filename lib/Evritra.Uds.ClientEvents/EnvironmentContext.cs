namespace Evritra.Uds.ClientEvents
{
    public class EnvironmentContext
    {
        public string SessionID { get; set; }
    }
}

using System.IO;

namespace Tvt.UNCObject
{
    public enum UNCAction
    {
        Connect,
        Exists,
    }

    /// <summary>The outcome of a connector action.</summary>
    public class GeneralStatus
    {
        public bool IsSuccess { get; set; }
    }

    /// <summary>Connects network shares and looks for files on them; Current is the last action's outcome.</summary>
    public class Connector
    {
        public object Current { get; private set; } = new GeneralStatus();

        public void DoEvent(UNCAction action, string path)
        {
            bool success = action == UNCAction.Connect ? new Tvt.UNC_Authenticator.UNCAuthenticator().Connect(path) : File.Exists(path);
            Current = new GeneralStatus { IsSuccess = success };
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using Evritra.VantageService.Utilities;

namespace Tvt.UNC_Authenticator
{
    /// <summary>Connects to a network share (\\server\share) so its folders can be read: runs <c>net use</c> for it.</summary>
    public class UNCAuthenticator
    {
        /// <summary>Whether shares are reached through the connector (UNCConnector) rather than by Connect.</summary>
        public static bool ConnectFromConnector { get; set; }

        public static Tvt.UNCObject.Connector UNCConnector { get; } = new Tvt.UNCObject.Connector();

        public bool Connect(string path)
        {
            if (Directory.Exists(path))
            {
                return true;
            }
            try
            {
                using (var process = Process.Start(new ProcessStartInfo("net", "use \"" + path + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    process.WaitForExit(60000);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("UNCAuthenticator: " + path + ": " + ex.Message);
            }
            return Directory.Exists(path);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// What an addin learns of its environment and asks of the host that runs it.
    /// Cloud settings (name/value pairs) are null until Setup ran: the settings of addin Name ship beside its
    /// dll (Name.dll) as Name.CloudSettings.json, a JSON object of strings; Setup finds them through the loaded
    /// addin assembly. Keep-alive: the addin asks to be kept running while it has work in the background.
    /// </summary>
    public static class AddinEnvironment
    {
        public static IDictionary<string, string> CloudSettings { get; private set; }

        /// <summary>The addin this host serves (null until Setup ran).</summary>
        public static string Name { get; private set; }

        public static void Setup(string addinName)
        {
            Name = addinName;
            var addin = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == addinName);
            // CodeBase is where the dll was loaded from, also when the runtime shadow-copies it elsewhere.
            var file = addin == null ? null : Path.Combine(Path.GetDirectoryName(new Uri(addin.CodeBase).LocalPath), addinName + ".CloudSettings.json");
            try
            {
                CloudSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
            }
            catch (Exception e)
            {
                Logger.Warn($"no cloud settings for {addinName} ({file}): {e.Message}");
            }
        }

        /// <summary>
        /// Asks the service to keep this host running; true once the request is on its way.
        /// </summary>
        public static bool RequestKeepAlive()
        {
            TellService("RequestKeepAlive");
            return true;
        }

        public static void CancelKeepAlive()
        {
            TellService("CancelKeepAlive");
        }

        /// <summary>
        /// Ends the addin's host process (the service starts it again when a request or event comes for it).
        /// </summary>
        public static void Exit()
        {
            Logger.Info("the addin asked its host to exit");
            Environment.Exit(0);
        }

        /// <summary>
        /// The addin host has served no request for the time the service gave it: the service may end it.
        /// </summary>
        public static void ReportIdle()
        {
            TellService("SetIdle");
        }

        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        private static readonly object Sync = new object();

        private static Task _told = Task.CompletedTask;

        /// <summary>
        /// Tells the service (contract AddinEnvironment, the host found by this process's id) in the background, in
        /// the order asked, so the addin's request does not wait for the service.
        /// </summary>
        private static void TellService(string command)
        {
            lock (Sync)
            {
                _told = _told.ContinueWith(_ =>
                {
                    var reply = Response.FromJson(new RpcClient(ServiceEndpoint).MakeRequest(
                        new Request { Contract = "AddinEnvironment", Command = command }.ToJson()));
                    if (reply.ErrorCode != 0)
                    {
                        Logger.Warn($"AddinEnvironment {command}: {reply.ErrorCode} {reply.ErrorDesc}");
                    }
                });
            }
        }
    }
}
